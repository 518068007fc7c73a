/*
 * Checks the Csv type both ways: a Csv made from text casts to its fields, and one made from
 * fields prints text that reads back as the same fields. Quoted fields keep commas, doubled quotes
 * and line breaks, and spaces around fields are kept as written.
 */
using QuickImage.Utilities.Serialization.Comma_Separated_Values;
using Xunit;

namespace QuickImage.Tests
{
    public class CsvTests
    {
        [Theory]
        [InlineData("a,b", new[] { "a", "b" })]
        [InlineData("\"a,b\",c", new[] { "a,b", "c" })]
        [InlineData("\"say \"\"hi\"\"\",x", new[] { "say \"hi\"", "x" })]
        [InlineData("\"two\nlines\"", new[] { "two\nlines" })]
        [InlineData(" a , ,b", new[] { " a ", " ", "b" })]
        [InlineData("a, \"b,c\"", new[] { "a", " b,c" })]
        [InlineData("a,", new[] { "a", "" })]
        [InlineData("", new string[0])]
        public void FieldsAreSplitAtCommasOutsideQuotes(string text, string[] fields)
        {
            Assert.Equal(fields, (string[])new Csv(text));
        }

        [Fact]
        public void TextQuotesOnlyFieldsThatNeedItAndReadsBackTheSameFields()
        {
            var fields = new[] { "plain", "a,b", "say \"hi\"", "two\nlines", null };

            var text = new Csv(fields).ToString();

            // The null last field prints as nothing after the final comma, so it reads back as an
            // empty string.
            Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",", text);
            Assert.Equal(new[] { "plain", "a,b", "say \"hi\"", "two\nlines", "" }, new Csv(text));
        }
    }
}
