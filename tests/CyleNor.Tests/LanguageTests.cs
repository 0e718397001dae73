/*
 * Guards the translations: it gathers every resource key the C# sources and XAML ask for and
 * checks that all six language dictionaries hold a non-blank text for each key. Keys are found by
 * regular expressions over the source text, so only literal string keys are covered.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace CyleNor.Tests
{
    /// <summary>
    /// Not in the Portal collection, because it reads only files and never touches Service.
    /// </summary>
    public class LanguageTests
    {
        private static readonly string[] Languages = { "zh-CN", "en-US", "ja-JP", "ko-KR", "fr-FR", "de-DE" };

        private static string SourceDir()
        {
            // Climbs from the test output folder until it finds the folder that holds
            // src/CyleNor.csproj.
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "CyleNor.csproj"))) dir = dir.Parent;
            return Path.Combine(dir.FullName, "src");
        }

        [Fact]
        public void EveryKeyTheSourcesAskForStandsInEachLanguage()
        {
            string src = SourceDir();
            // Build output in obj and bin, and the language dictionaries themselves under lang,
            // are left out so that they add no keys.
            var files = Directory.GetFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)
                         && !f.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar)
                         && !f.Contains(Path.DirectorySeparatorChar + "lang" + Path.DirectorySeparatorChar));
            var code = files.Where(f => f.EndsWith(".cs")).Select(File.ReadAllText).ToList();
            // 代码中取文本：GetLocalizedString("键")、TryFindResource("键")，以及 SetResourceReference(…) 中的每个字符串
            var asked = code.SelectMany(c => Regex.Matches(c, "(?:GetLocalizedString|TryFindResource)\\(\\s*\"([^\"]+)\"\\s*\\)"))
                .Concat(code.SelectMany(c => Regex.Matches(c, "SetResourceReference\\([^;]*;"))
                    .SelectMany(m => Regex.Matches(m.Value, "\"([^\"]+)\"")))
                .Concat(files.Where(f => f.EndsWith(".xaml"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "\\{DynamicResource\\s+([^}\\s]+)\\s*\\}")))
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // A lower bound, so a regex that silently stops matching cannot make the check pass
            // with an empty list.
            Assert.True(asked.Count > 60);

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            foreach (string lang in Languages)
            {
                // Entries whose text is only whitespace are dropped, so a key with blank text
                // counts as missing. ToDictionary throws if a dictionary repeats an x:Key.
                var texts = XDocument.Load(Path.Combine(src, "lang", "Resources." + lang + ".xaml")).Root.Elements()
                    .Where(e => !string.IsNullOrWhiteSpace(e.Value))
                    .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
                var keys = texts.Keys.ToHashSet();
                // 设置页用 {version} 填入新版本号
                Assert.Contains("{version}", texts["Main_Update_Available"]);
                var missing = asked.Where(k => !keys.Contains(k)).ToList();
                Assert.True(missing.Count == 0, lang + " 缺少: " + string.Join(", ", missing));
            }
        }
    }
}
