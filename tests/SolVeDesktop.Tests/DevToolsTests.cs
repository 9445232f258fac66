/*
 * Runs the DevTools checks on throwaway packages. The checks are XSD validation, the content
 * checkup that writes a "Content Checkup.docx" report, the search for modules no procedure names,
 * and unpacking of zip modules. Each test builds its own package through PackageWith. That helper
 * writes a minimal package file in a GUID temp folder, creates the logic and module folders, and
 * fills them with one procedure and any module files.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DevTools;
using SolVe_Product_Package;
using Xunit;

namespace SolVeDesktop.Tests
{
    public class DevToolsTests
    {
        /// <summary>
        /// The schema allows a root holding any number of seq elements, each an xs:int. Text such
        /// as "one" breaks validity, while a wrong closing tag breaks well-formedness.
        /// </summary>
        private const string Schema =
            "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">" +
            "<xs:element name=\"root\"><xs:complexType><xs:sequence>" +
            "<xs:element name=\"seq\" type=\"xs:int\" maxOccurs=\"unbounded\"/>" +
            "</xs:sequence></xs:complexType></xs:element></xs:schema>";

        private static ValidationResult Validate(string xml)
        {
            // The validator takes the schema as a path, so the schema goes to a temp file, while
            // the XML is passed as a UTF-8 memory stream.
            string xsd = Path.GetTempFileName();
            File.WriteAllText(xsd, Schema);
            var result = XmlValidator.ValidateXmlAgainstSchema(new MemoryStream(Encoding.UTF8.GetBytes(xml)), xsd);
            File.Delete(xsd);
            return result;
        }

        [Fact]
        public void ValidatorAcceptsAValidFileAndListsErrorsWithTheirPosition()
        {
            Assert.True(Validate("<root><seq>1</seq></root>").IsValid);

            var invalid = Validate("<root>\n<seq>one</seq></root>");
            Assert.False(invalid.IsValid);
            Assert.Contains(invalid.Errors, error => error.StartsWith("Error: Line 2, Pos "));

            // The mismatched end tag stops the parser before any validation, and it is reported as
            // not well-formed rather than as a schema error.
            var malformed = Validate("<root><seq>1</root>");
            Assert.False(malformed.IsValid);
            Assert.Contains(malformed.Errors, error => error.StartsWith("Error: XML not well-formed at line 1"));
        }

        private static Package PackageWith(string solveml, params string[] modules)
        {
            var content = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            var packageFile = Path.Combine(content.FullName, "Demo.solve.xml");
            File.WriteAllText(packageFile, "<SolVePackage>\n<ProductName>Demo</ProductName>\n</SolVePackage>");
            // The folders are created here before any file is written into them; the package file
            // holds only a product name.
            var package = new Package(new FileInfo(packageFile), 50);
            package.logicFolder.Create();
            package.moduleFolder.Create();
            // The SolveML goes into procedure.xml. Each module file holds just the word "module",
            // so only its file name matters to the checks.
            File.WriteAllText(Path.Combine(package.logicFolder.FullName, "procedure.xml"), solveml);
            foreach (var module in modules)
            {
                File.WriteAllText(Path.Combine(package.moduleFolder.FullName, module), "module");
            }
            return package;
        }

        private static string ReportOf(Package package)
        {
            // The report is expected beside the package folder, in its parent directory, not
            // inside it.
            return Path.Combine(Path.GetDirectoryName(package.packageFolder), "Content Checkup.docx");
        }

        [Fact]
        public void ContentCheckFindsMissingModulesBadPartitionsAndPersonalData()
        {
            // The clean case has a radio whose partition, 30, is below its max of 50, a doc named
            // with a %lang% prefix that must still match intro.docx, and an HTMLZip attribute
            // naming guide.zip. Both modules exist, so there are no errors, yet a report is still
            // written.
            var clean = PackageWith(
                "<root><form><radio securitypartition=\"30\" maxsecuritypartition=\"50\"><doc seq=\"1\">%lang%intro.docx</doc></radio>" +
                "<doc HTMLZip=\"guide.zip\">page.html</doc></form></root>", "intro.docx", "guide.zip");
            // One checker serves every package below, and HasErrors is checked after each
            // ContentCheck.
            var checker = new DevToolsClass();
            checker.ContentCheck(clean);
            Assert.False(checker.HasErrors);
            Assert.True(File.Exists(ReportOf(clean)));

            // Each pair is SolveML with one fault and text the report must contain. The faults are
            // a missing module named in element text or in HTMLZip, a partition given as a child
            // element, a max partition below the partition (30 under 50), and a phone number or
            // email address in text.
            foreach (var faulty in new[]
            {
                new[] { "<root><doc>missing.docx</doc></root>", "missing module missing.docx" },
                new[] { "<root><doc HTMLZip=\"missing.zip\">page.html</doc></root>", "missing module missing.zip" },
                new[] { "<root><radio><securitypartition>40</securitypartition></radio></root>", "security partition 40 on radio" },
                new[] { "<root><radio securitypartition=\"50\" maxsecuritypartition=\"30\"/></root>", "maxsecuritypartition 30" },
                new[] { "<root><text>Call John at 555-123-4567</text></root>", "555-123-4567" },
                new[] { "<root><text>Write to john.doe@example.com</text></root>", "john.doe@example.com" }
            })
            {
                var package = PackageWith(faulty[0]);
                checker.ContentCheck(package);
                Assert.True(checker.HasErrors, faulty[0]);
                // A .docx is a zip whose body text sits in word/document.xml, so reading that
                // entry lets the test search the report text directly.
                using (var report = ZipFile.OpenRead(ReportOf(package)))
                using (var text = new StreamReader(report.GetEntry("word/document.xml").Open()))
                {
                    Assert.Contains(faulty[1], text.ReadToEnd());
                }
            }
        }

        [Fact]
        public void UnusedModulesGoByFileNameNotByText()
        {
            // data.docx is named exactly, and clip.mp4 is named behind a %lang% prefix, so both
            // count as used. The text "a.docx" occurs inside "data.docx", so a plain substring
            // search would wrongly treat a.docx as used; only a match by file name leaves it as
            // the single unused module.
            var package = PackageWith("<root><doc>data.docx</doc><media>%lang%clip.mp4</media></root>", "a.docx", "data.docx", "clip.mp4");

            Assert.Equal(new[] { "a.docx" }, new DevToolsClass().UnusedModules(package));
        }

        [Fact]
        public void UnlockZipExtractsEachZipIntoAFolderOfItsName()
        {
            var package = PackageWith("<root/>");
            // The zip is made inside the module folder with one entry under a subfolder, so the
            // test can check that inner paths survive extraction.
            using (var zip = ZipFile.Open(Path.Combine(package.moduleFolder.FullName, "bundle.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("pages/page.html").Open()))
            {
                writer.Write("<p>hello</p>");
            }

            new DevToolsClass().Unlock_Zip(package);

            // bundle.zip must be unpacked into a folder named bundle, the zip's name without its
            // extension, keeping the entry's pages subfolder.
            Assert.Equal("<p>hello</p>", File.ReadAllText(Path.Combine(package.moduleFolder.FullName, "bundle", "pages", "page.html")));
        }
    }
}
