// Stand-in for the Mime-Detective.Definitions.Exhaustive package (not served by the package
// registry): builds the definitions that the served Mime-Detective package ships itself.
using System.Collections.Immutable;
using MimeDetective.Definitions.Licensing;
using MimeDetective.Storage;

namespace MimeDetective.Definitions
{
    public class ExhaustiveBuilder : DefinitionBuilder
    {
        public UsageType UsageType { get; set; }

        /// <summary>The served package's default definitions (DefaultDefinitions.All()).</summary>
        public override ImmutableArray<Definition> Build() => DefaultDefinitions.All();
    }
}
