/*
 * Extends ListView with a per-group collapse state kept in a dictionary. SetCollapsed records the
 * state and, when it can, sends it to the native list view with LVM_SETGROUPINFO. WndProc watches
 * left-button releases, hit-tests them and reports clicks on group headers. Native groups are
 * matched to ListViewGroup objects through ListViewGroup's non-public ID property, read by
 * reflection, so both directions depend on that property being found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickImage.Utilities.Controls
{
    /// <summary>
    /// A ListView whose groups can be collapsed. The state is kept per group; on Windows it is
    /// also applied to the native control, and a click on a group header raises GroupHeaderClick.
    /// Under Mono there is no native group header, so the event is never raised and the state is
    /// only stored.
    /// </summary>
    public class ListViewCollapsible : ListView
    {
        private const int LVM_SETGROUPINFO = 0x1000 + 147;
        private const int LVM_HITTEST = 0x1000 + 18;
        private const int LVHT_EX_GROUP_HEADER = 0x10000000;
        private const int LVGF_STATE = 0x4;
        private const int LVGF_GROUPID = 0x10;
        private const int LVGS_COLLAPSED = 0x1;
        private const int LVGS_COLLAPSIBLE = 0x8;
        private const int WM_LBUTTONUP = 0x0202;

        private static readonly PropertyInfo GroupIdProperty =
            typeof(ListViewGroup).GetProperty("ID", BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Holds each state as last set; a group never passed to SetCollapsed reads as expanded.
        /// </summary>
        private readonly Dictionary<ListViewGroup, bool> _collapsed = new Dictionary<ListViewGroup, bool>();

        public event EventHandler<ListViewGroup> GroupHeaderClick;

        public bool GetCollapsed(ListViewGroup group)
        {
            return _collapsed.TryGetValue(group, out var collapsed) && collapsed;
        }

        public void SetCollapsed(ListViewGroup group, bool collapsed)
        {
            // The state is stored first, so GetCollapsed reports it even when the native update
            // below is skipped.
            _collapsed[group] = collapsed;
            ApplyCollapsed(group, collapsed);
        }

        protected override void WndProc(ref Message m)
        {
            // The base control handles the message first; the hit test only adds the event on top
            // of that.
            base.WndProc(ref m);

            // Without a subscriber the hit test is skipped altogether.
            if (!IsWindows || m.Msg != WM_LBUTTONUP || GroupHeaderClick == null)
            {
                return;
            }

            var lParam = m.LParam.ToInt64();
            // The click position sits in the low and high 16 bits of lParam; casting through short
            // keeps negative coordinates, so a low word of 0xFFFF becomes -1.
            var hitTest = new LVHITTESTINFO
            {
                X = (short)(lParam & 0xFFFF),
                Y = (short)((lParam >> 16) & 0xFFFF)
            };
            SendMessage(Handle, LVM_HITTEST, new IntPtr(-1), ref hitTest);
            // Only hits on a group header go on; clicks on items or empty space stop here.
            if ((hitTest.Flags & LVHT_EX_GROUP_HEADER) == 0)
            {
                return;
            }

            // For a group header hit, iItem holds the group's id.
            foreach (ListViewGroup group in Groups)
            {
                // If no group's id matches, or the id cannot be read, no event is raised.
                if (GetGroupId(group) == hitTest.Item)
                {
                    GroupHeaderClick?.Invoke(this, group);
                    return;
                }
            }
        }

        private void ApplyCollapsed(ListViewGroup group, bool collapsed)
        {
            // Skipped off Windows, before the native window exists, or for a group owned by
            // another list view; the stored state then reaches the native control only through a
            // later SetCollapsed call.
            if (!IsWindows || !IsHandleCreated || group.ListView != this)
            {
                return;
            }

            var groupId = GetGroupId(group);
            if (groupId == null)
            {
                return;
            }

            // The mask marks the state and id fields as valid. Both flag bits are in StateMask so
            // that expanding clears LVGS_COLLAPSED, while LVGS_COLLAPSIBLE is always set so the
            // header keeps its collapse control.
            var lvGroup = new LVGROUP
            {
                CbSize = Marshal.SizeOf(typeof(LVGROUP)),
                Mask = LVGF_STATE | LVGF_GROUPID,
                GroupId = groupId.Value,
                StateMask = LVGS_COLLAPSIBLE | LVGS_COLLAPSED,
                State = LVGS_COLLAPSIBLE | (collapsed ? LVGS_COLLAPSED : 0)
            };
            SendMessage(Handle, LVM_SETGROUPINFO, new IntPtr(groupId.Value), ref lvGroup);
        }

        private static int? GetGroupId(ListViewGroup group)
        {
            // Yields null when ListViewGroup has no such property or its value is not an int.
            return GroupIdProperty?.GetValue(group) as int?;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref LVGROUP lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref LVHITTESTINFO lParam);

        /// <summary>
        /// The fields follow the native LVGROUP layout in order; CbSize tells the control how much
        /// of the struct is present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LVGROUP
        {
            public int CbSize;
            public int Mask;
            public IntPtr Header;
            public int HeaderLength;
            public IntPtr Footer;
            public int FooterLength;
            public int GroupId;
            public int StateMask;
            public int State;
            public int Align;
            public IntPtr Subtitle;
            public int SubtitleLength;
            public IntPtr Task;
            public int TaskLength;
            public IntPtr DescriptionTop;
            public int DescriptionTopLength;
            public IntPtr DescriptionBottom;
            public int DescriptionBottomLength;
            public int TitleImage;
            public int ExtendedImage;
            public int FirstItem;
            public int Items;
            public IntPtr SubsetTitle;
            public int SubsetTitleLength;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LVHITTESTINFO
        {
            public int X;
            public int Y;
            public int Flags;
            public int Item;
            public int SubItem;
            public int Group;
        }
    }
}
