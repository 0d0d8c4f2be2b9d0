/*
 * xUnit tests drive YaraFactoryClass through its ref-based calls, using rule and target files
 * written into a temporary directory that Dispose removes afterwards. Loaded builds an instance
 * with two rule files and compiled rules, and each scan test checks the exact JSON written to the
 * output stream. The shared Error field lets each test see whether a call wrote an error.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace YaraFactoryClass.Tests
{
    public class YaraFactoryClassTests : IDisposable
    {
        readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Starts as a sentinel so a test can tell whether any call wrote to it, since every call
        /// gets it by ref.
        /// </summary>
        string Error = "untouched";

        string Write(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        YaraFactoryClass Loaded()
        {
            var yara = new YaraFactoryClass();
            // HasMZ needs "MZ" at offset 0 while HasELF needs "ELF" anywhere, so each target shows
            // which rule fired.
            string mz = Write("mz.yar", "rule HasMZ { strings: $a = \"MZ\" condition: $a at 0 }"), elf = Write("elf.yar", "rule HasELF { strings: $a = \"ELF\" condition: $a }");
            Assert.True(yara.AddRuleFile(ref mz, ref Error) && yara.AddRuleFile(ref elf, ref Error) && yara.GetRules(ref Error));
            return yara;
        }

        /// <summary>
        /// "MZ header" starts with MZ and holds no ELF, so only HasMZ should match.
        /// </summary>
        bool ScanStream(YaraFactoryClass yara, MemoryStream output) =>
            yara.ScanFileStream(new MemoryStream(Encoding.ASCII.GetBytes("MZ header")), output, ref Error, false);

        [Fact]
        public void LoadsTwoRuleFilesLeavingErrorUntouched()
        {
            using (Loaded()) Assert.Equal("untouched", Error);
        }

        [Fact]
        public void AddRuleFileFailsOnBrokenOrMissingFile()
        {
            using var yara = new YaraFactoryClass();
            string broken = Write("broken.yar", "rule Broken { condition: tru }"), missing = Dir + "/none.yar";
            Assert.False(yara.AddRuleFile(ref broken, ref Error));
            Assert.Contains("undefined identifier \"tru\"", Error);
            // The missing path has to appear in the message so the caller can see which file
            // failed.
            Assert.False(yara.AddRuleFile(ref missing, ref Error));
            Assert.Contains("none.yar", Error);
            // Neither failed add leaves anything behind, so GetRules still succeeds with no rules
            // added.
            Assert.True(yara.GetRules(ref Error));
        }

        [Fact]
        public void ScanFileStreamWritesOnlyTheMatchingRule()
        {
            using var yara = Loaded();
            var output = new MemoryStream();
            Assert.True(ScanStream(yara, output));
            Assert.Equal("[{\"Identifier\":\"HasMZ\"}]", Encoding.UTF8.GetString(output.ToArray()));
        }

        [Fact]
        public void ScanFileAtPathWritesMatchesOrFailsOnMissingTarget()
        {
            using var yara = Loaded();
            // "an ELF file" contains ELF but does not start with MZ, so only HasELF should match.
            string target = Write("target.bin", "an ELF file"), missing = Dir + "/none.bin";
            var output = new MemoryStream();
            Assert.True(yara.ScanFileAtPath(ref target, output, ref Error, true));
            Assert.Equal("[{\"Identifier\":\"HasELF\"}]", Encoding.UTF8.GetString(output.ToArray()));
            Assert.False(yara.ScanFileAtPath(ref missing, new MemoryStream(), ref Error, false));
            Assert.NotEqual("untouched", Error);
        }

        [Fact]
        public void ScanBeforeGetRulesOrAfterDisposeFails()
        {
            // Scanning before GetRules must fail with a message that names GetRules.
            using (var fresh = new YaraFactoryClass()) Assert.False(ScanStream(fresh, new MemoryStream()));
            Assert.Contains("GetRules", Error);
            var yara = Loaded();
            yara.Dispose();
            Assert.False(ScanStream(yara, new MemoryStream()));
            // A second Dispose must not throw.
            yara.Dispose();
        }

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own directory, and
        /// this deletes it along with every file written there.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }
}
