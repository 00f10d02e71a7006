/*
 * Checks how ArgumentList parses switch arguments: lookup that ignores case and the / or - prefix,
 * the value after the colon, and dropping a repeated switch.
 */
namespace Agilent.B1500.Library.MigrationV3.Tests
{
    using Xunit;

    public class ArgumentListTests
    {
        [Fact]
        public void KeysValuesAndDuplicates()
        {
            ArgumentList args = new ArgumentList(new string[] { "/dirpath:C:\\db", "-F", "-F", "/Empty:" });

            Assert.True(args.Contains("DIRPATH"));
            Assert.True(args.Contains("f"));
            Assert.Equal("C:\\db", args.GetArgValue("DirPath"));
            // The second -F is missing here, so duplicates are dropped.
            Assert.Equal("/dirpath:C:\\db, -F, /Empty:", args.ToString());
            // With true as the second argument the match is case-sensitive: "F" matches "-F", but
            // "DIRPATH" does not match "/dirpath".
            Assert.True(args.Contains("F", true));
            Assert.False(args.Contains("DIRPATH", true));
            Assert.Equal(string.Empty, args.GetArgValue("Empty"));
            Assert.Equal(string.Empty, args.GetArgValue("Absent"));
        }
    }
}
