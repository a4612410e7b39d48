/*
 * Tests the form's private static helpers by calling them through Ui.Call with reflection, with no
 * window involved. Ui.Call unwraps TargetInvocationException, so a helper's own exception and
 * message reach the assertions.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelleLix.Tests
{
    /// <summary>The rules that the install, update check and repair rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void VersionsCompareByNumberWithMissingPartsAsZero()
        {
            // Versions compare part by part as numbers, so 10 beats 9. Missing parts count as
            // zero, so 2.0 and 2.0.0 are equal and neither is newer; on a tie MaxVersion keeps its
            // first argument, and an empty string loses.
            Assert.True((bool)Ui.Call("VersionNewer", "1.10", "1.9"));
            Assert.False((bool)Ui.Call("VersionNewer", "1.9", "1.10"));
            Assert.False((bool)Ui.Call("VersionNewer", "2.0", "2.0.0"));
            Assert.False((bool)Ui.Call("VersionNewer", "2.0.0", "2.0"));
            Assert.Equal("1.10", Ui.Call("MaxVersion", "1.9", "1.10"));
            Assert.Equal("2.0", Ui.Call("MaxVersion", "2.0", "2.0.0"));
            Assert.Equal("1.2", Ui.Call("MaxVersion", "", "1.2"));
        }

        [Fact]
        public void NormalizeVersionTakesTheNumberOutOfTheText()
        {
            // Strips the BOM and the line break, and takes the dotted number out of the
            // surrounding text, v prefix included; text with no number gives "".
            Assert.Equal("2.3.1", Ui.Call("NormalizeVersion", "\uFEFF2.3.1\r\n"));
            Assert.Equal("2.3.1", Ui.Call("NormalizeVersion", "最新版本：v2.3.1（正式版）"));
            Assert.Equal("", Ui.Call("NormalizeVersion", "暂无版本"));
        }

        [Theory]
        [InlineData("ext = {:name => 'Toy', :version => '1.2.3'}", "1.2.3")]
        [InlineData("MIN_VERSION = '1.0'\next.version = \"2.3.4\"", "2.3.4")]
        [InlineData("VERSION = '3.4.5'", "3.4.5")]
        [InlineData("# RubyGuardian FGLoader\nVERSION = '3.4.5'", "")]
        public void ExtractVersionFromFileReadsTheRubySource(string source, string version)
        {
            // Reads the hash form, ext.version (which wins over an earlier MIN_VERSION) and a
            // VERSION constant. A file carrying the FGLoader comment yields "" even though it has
            // a VERSION.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, source);
            Assert.Equal(version, Ui.Call("ExtractVersionFromFile", file));
        }

        [Fact]
        public void ExtractRbzNeedsThePluginAndReplacesTheOldInstallOnlyThen()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string plugins = Directory.CreateDirectory(Path.Combine(dir, "Plugins", "Toy_Suite")).Parent.FullName;
            File.WriteAllText(Path.Combine(plugins, "Toy_Suite.rb"), "old");
            File.WriteAllText(Path.Combine(plugins, "Toy_Suite", "old.rb"), "old");
            string rbz = Path.Combine(dir, "other.rbz"), nested = Path.Combine(dir, "nested.rbz");
            Ui.Zip(rbz, "other.rb", "");
            // A package without the required file throws with a message naming that file, and the
            // old main .rb and Toy_Suite folder stay untouched.
            Exception e = Assert.ThrowsAny<Exception>(() => Ui.Call("ExtractRbz", rbz, plugins, "Toy_Suite.rb"));
            Assert.Equal("安装包中未找到 Toy_Suite.rb", e.Message);
            Assert.Equal("old", File.ReadAllText(Path.Combine(plugins, "Toy_Suite.rb")));
            Assert.True(File.Exists(Path.Combine(plugins, "Toy_Suite", "old.rb")));

            Ui.Zip(nested, "toy/Toy_Suite.rb", "new");
            // The file is found one folder deep and placed at the root of Plugins, and the old
            // Toy_Suite folder is removed, so only the new .rb is left.
            Ui.Call("ExtractRbz", nested, plugins, "Toy_Suite.rb");
            Assert.Equal(new[] { "Toy_Suite.rb" }, Directory.GetFileSystemEntries(plugins).Select(Path.GetFileName));
            Assert.Equal("new", File.ReadAllText(Path.Combine(plugins, "Toy_Suite.rb")));
        }
    }
}
