using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using Microsoft.Win32;
using SolVe_Product_Package;

namespace DevTools {
    /// <summary>
    /// The Developer Tools menu: checks and chores on the selected package's own files.
    /// </summary>
    public class DevToolsClass {
        private static readonly string[] AllowedPartitions = { "0", "30", "50", "80" };
        private static readonly Regex EmailAddress = new Regex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+");
        private static readonly Regex TelephoneNumber = new Regex(@"(\+\d{1,3}[\s.-]?)?\(?\b\d{3}\)?[\s.-]\d{3}[\s.-]\d{4}\b");

        /// <summary>
        /// Set by ContentCheck: true when it found anything.
        /// </summary>
        public bool HasErrors;

        /// <summary>
        /// Checks the package's SolVeML files for missing modules, personal data (e-mail addresses
        /// and telephone numbers) and security partitions other than 0, 30, 50 and 80, and writes
        /// the findings to "Content Checkup.docx" in the folder that holds the package.
        /// </summary>
        public void ContentCheck(Package package) {
            var findings = new List<string>();
            foreach (var file in SolVeMLFiles(package)) {
                XDocument xml;
                try {
                    xml = XDocument.Load(file.FullName);
                } catch (Exception ex) {
                    findings.Add($"{file.Name}: cannot be read: {ex.Message}");
                    continue;
                }
                foreach (var module in ModuleReferences(xml)) {
                    if (!ModuleExists(package, module)) {
                        findings.Add($"{file.Name}: missing module {module}");
                    }
                }
                foreach (var text in xml.DescendantNodes().OfType<XText>().Select(t => t.Value)) {
                    foreach (Match match in EmailAddress.Matches(text).Cast<Match>().Concat(TelephoneNumber.Matches(text).Cast<Match>())) {
                        findings.Add($"{file.Name}: possible personal data: {match.Value}");
                    }
                }
                foreach (var element in xml.Descendants()) {
                    // An attribute on doc and bookmark, a child element on radio, checkbox and link.
                    var partition = (string)element.Attribute("securitypartition") ?? element.Element("securitypartition")?.Value.Trim();
                    var maxPartition = (string)element.Attribute("maxsecuritypartition") ?? element.Element("maxsecuritypartition")?.Value.Trim();
                    foreach (var value in new[] { partition, maxPartition }.Where(v => v != null && !AllowedPartitions.Contains(v))) {
                        findings.Add($"{file.Name}: security partition {value} on {element.Name} is not 0, 30, 50 or 80");
                    }
                    if (AllowedPartitions.Contains(partition) && AllowedPartitions.Contains(maxPartition) && maxPartition != "0" && int.Parse(maxPartition) < int.Parse(partition)) {
                        findings.Add($"{file.Name}: maxsecuritypartition {maxPartition} is below securitypartition {partition} on {element.Name}");
                    }
                }
            }
            HasErrors = findings.Count > 0;

            var report = new Aspose.Words.Document();
            var builder = new Aspose.Words.DocumentBuilder(report);
            builder.Font.Bold = true;
            builder.Writeln($"Content Checkup of {package.name}, {DateTime.Now}");
            builder.Font.Bold = false;
            foreach (var finding in HasErrors ? findings : new List<string> { "No problems found." }) {
                builder.Writeln(finding);
            }
            report.Save(Path.Combine(Path.GetDirectoryName(package.packageFolder), "Content Checkup.docx"));
        }

        /// <summary>
        /// Lists the modules that no SolVeML file names, or every module marked used or unused,
        /// as the clicked sub-item asks, in a text file in contentFolder.
        /// </summary>
        public void UnusedModules_Click(object sender, RoutedEventArgs e, DirectoryInfo contentFolder, Package package) {
            var choice = (e.Source as FrameworkElement)?.Name;
            var limits = new Dictionary<string, int> {
                { "TenUnusedModules", 10 }, { "TwentyUnusedModules", 20 }, { "FiftyUnusedModules", 50 }, { "AllUnusedModules", int.MaxValue }
            };
            if (choice != "Listomodules" && !limits.ContainsKey(choice ?? "")) {
                return;
            }
            var modules = ModuleNames(package);
            var unused = UnusedModules(package);
            var lines = choice == "Listomodules"
                ? modules.Select(m => m + (unused.Contains(m) ? ": unused" : ": used"))
                : unused.Take(limits[choice]);
            OpenReport(Path.Combine(contentFolder.FullName, $"{package.name} modules.txt"), lines);
        }

        /// <summary>
        /// The module files, in name order, whose names none of the module references of the
        /// package's readable SolVeML files ends in.
        /// </summary>
        public List<string> UnusedModules(Package package) {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in SolVeMLFiles(package)) {
                try {
                    used.UnionWith(ModuleReferences(XDocument.Load(file.FullName)).Select(Path.GetFileName));
                } catch (Exception) {
                    // ContentCheck reports the files that cannot be read.
                }
            }
            return ModuleNames(package).Where(m => !used.Contains(m)).ToList();
        }

        private static List<string> ModuleNames(Package package) {
            return package.moduleFolder.GetFiles("*", SearchOption.AllDirectories).Select(m => m.Name).OrderBy(n => n).ToList();
        }

        /// <summary>
        /// SolVeML tags offering every module, as the clicked sub-item asks: radios or checkboxes,
        /// in one panel or without one.
        /// </summary>
        public void CreateDocTags_Click(object sender, RoutedEventArgs e, Package package) {
            var choice = (e.Source as FrameworkElement)?.Name;
            string control;
            bool panel;
            switch (choice) {
                case "RadioDocs": control = "radio"; panel = true; break;
                case "CheckboxDocs": control = "checkbox"; panel = true; break;
                case "RadiosNoPanels": control = "radio"; panel = false; break;
                case "CheckboxesNoPanels": control = "checkbox"; panel = false; break;
                default: return;
            }
            var tags = package.moduleFolder.GetFiles().OrderBy(m => m.Name)
                .Select(m => new XElement(control, new XElement("text", Path.GetFileNameWithoutExtension(m.Name)), new XElement("doc", m.Name)));
            var xml = panel ? new XElement("panel", new XElement("text", "Modules"), tags).ToString() : string.Join(Environment.NewLine, tags);
            OpenReport(Path.Combine(package.packageFolder, "Document tags.txt"), new[] { xml });
        }

        /// <summary>
        /// Saves the chosen .htm or .html file beside itself as a .docx module of the same name.
        /// </summary>
        public void ImportHTML_Click(object sender, RoutedEventArgs e) {
            var dialog = new OpenFileDialog { Filter = "HTML files (*.htm;*.html)|*.htm;*.html" };
            if (dialog.ShowDialog() == true) {
                new Aspose.Words.Document(dialog.FileName).Save(Path.ChangeExtension(dialog.FileName, ".docx"));
            }
        }

        /// <summary>
        /// Reports the entries of two chosen zip files that only one holds or whose content differs.
        /// </summary>
        public void CompareZips_Click(object sender, RoutedEventArgs e, Package package) {
            var zips = new List<string>();
            for (var i = 0; i < 2; i++) {
                var dialog = new OpenFileDialog { Filter = "Zip files (*.zip)|*.zip", InitialDirectory = package.moduleFolder.FullName, Title = $"Zip file {i + 1} of 2" };
                if (dialog.ShowDialog() != true) {
                    return;
                }
                zips.Add(dialog.FileName);
            }
            var first = ZipContent(zips[0]);
            var second = ZipContent(zips[1]);
            var lines = new List<string> { $"{zips[0]} and {zips[1]}" };
            lines.AddRange(first.Keys.Except(second.Keys).Select(n => $"Only in {Path.GetFileName(zips[0])}: {n}"));
            lines.AddRange(second.Keys.Except(first.Keys).Select(n => $"Only in {Path.GetFileName(zips[1])}: {n}"));
            lines.AddRange(first.Keys.Intersect(second.Keys).Where(n => !first[n].SequenceEqual(second[n])).Select(n => $"Different: {n}"));
            OpenReport(Path.Combine(package.packageFolder, "Zip comparison.txt"), lines);
        }

        /// <summary>
        /// Numbers the seq attributes of each SolVeML file's doc and docx elements 1, 2, 3… in
        /// document order.
        /// </summary>
        public void DocTagRenumber_OnClick(object sender, RoutedEventArgs e, Package package) {
            foreach (var file in SolVeMLFiles(package)) {
                var xml = XDocument.Load(file.FullName, LoadOptions.PreserveWhitespace);
                var seq = 1;
                foreach (var doc in xml.Descendants().Where(d => d.Name == "doc" || d.Name == "docx")) {
                    doc.SetAttributeValue("seq", seq++);
                }
                xml.Save(file.FullName, SaveOptions.DisableFormatting);
            }
        }

        /// <summary>
        /// Extracts each zip file of the modules folder into a folder of the same name beside it.
        /// </summary>
        public void Unlock_Zip(Package package) {
            foreach (var zipFile in package.moduleFolder.GetFiles("*.zip")) {
                var folder = Path.Combine(zipFile.DirectoryName, Path.GetFileNameWithoutExtension(zipFile.Name));
                using (var zip = ZipFile.OpenRead(zipFile.FullName)) {
                    foreach (var entry in zip.Entries.Where(en => en.Name.Length > 0)) {
                        var target = Path.Combine(folder, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        private static IEnumerable<FileInfo> SolVeMLFiles(Package package) {
            return package.logicFolder.Exists ? package.logicFolder.GetFiles("*.xml") : new FileInfo[0];
        }

        /// <summary>
        /// The modules that doc, docx and media elements name, and the HTML zips of HTMLZip
        /// attributes (the element then names a page in the zip); for a %variable% path, its last
        /// segment.
        /// </summary>
        private static IEnumerable<string> ModuleReferences(XDocument xml) {
            var named = xml.Descendants().Where(d => (d.Name == "doc" || d.Name == "docx" || d.Name == "media") && d.Attribute("HTMLZip") == null)
                .Select(d => (d.Nodes().OfType<XText>().FirstOrDefault()?.Value ?? "").Trim());
            var zips = xml.Descendants().Select(d => (string)d.Attribute("HTMLZip"));
            return named.Concat(zips).Where(m => !string.IsNullOrEmpty(m)).Select(m => m.Split('%').Last());
        }

        private static bool ModuleExists(Package package, string module) {
            var relative = module.TrimStart('\\', '/');
            return File.Exists(Path.Combine(package.moduleFolder.FullName, relative))
                || package.moduleFolder.Exists && package.moduleFolder.GetFiles(Path.GetFileName(relative), SearchOption.AllDirectories).Length > 0;
        }

        private static Dictionary<string, byte[]> ZipContent(string path) {
            using (var zip = ZipFile.OpenRead(path)) {
                return zip.Entries.Where(en => en.Name.Length > 0).ToDictionary(en => en.FullName, en => {
                    using (var stream = en.Open())
                    using (var memory = new MemoryStream()) {
                        stream.CopyTo(memory);
                        return memory.ToArray();
                    }
                });
            }
        }

        private static void OpenReport(string path, IEnumerable<string> lines) {
            File.WriteAllLines(path, lines, Encoding.UTF8);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
