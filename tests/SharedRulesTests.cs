/*
 * Tests shared helpers with fixed inputs: phone trimming, formatting and validation, version
 * comparison, contact XML round-trips, XML appending, base64 encoding of files, the recent-numbers
 * list and progress percentages. Most tests call static helpers directly, while the recent-numbers
 * test uses a TestInstall context, and the progress test subclasses FaxApiClientBase to reach its
 * protected reportProgress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace PrintFaxProcessor.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void PhoneNumbersAreTrimmedFormattedAndChecked()
        {
            // Everything except digits is dropped, including the plus sign and the dots; a null
            // input gives an empty string.
            Assert.Equal("15551234567", "+1 (555) 123-45.67".TrimPhone());
            Assert.Equal("", StringUtils.TrimPhone(null));

            // Eleven digits with a leading 1 and bare ten digits both come out as 1(555) 123-4567;
            // the short input "55 12" is returned unchanged.
            Assert.Equal("1(555) 123-4567", StringUtils.FormatPhone("+1 555.123.4567"));
            Assert.Equal("1(555) 123-4567", StringUtils.FormatPhone("5551234567"));
            Assert.Equal("55 12", StringUtils.FormatPhone("55 12"));

            // Valid inputs are 10 digits, or 11 digits with a leading 1. The false cases are 12
            // digits, a leading 0, 9 digits, and a blank string.
            Assert.True(StringUtils.CheckPhone("1 (555) 123-4567"));
            Assert.True(StringUtils.CheckPhone("555-123-4567"));
            Assert.False(StringUtils.CheckPhone("155512345678"));
            Assert.False(StringUtils.CheckPhone("0551234567"));
            Assert.False(StringUtils.CheckPhone("555123456"));
            Assert.False(StringUtils.CheckPhone(" "));
        }

        [Fact]
        public void VersionsCompareBySegmentsThenLength()
        {
            // Null and blank compare as equal and are lower than any version; surrounding spaces
            // are ignored.
            Assert.Equal(0, StringUtils.CompareVersions(null, " "));
            Assert.Equal(-1, StringUtils.CompareVersions("", "1.0"));
            Assert.Equal(1, StringUtils.CompareVersions("1.0", null));
            Assert.Equal(0, StringUtils.CompareVersions(" 2.1 ", "2.1"));
            // Segments compare as numbers, so 10 beats 9. When one version is a prefix of the
            // other, the longer one is higher, so 1.2 is below 1.2.0, and a non-numeric segment
            // throws FormatException.
            Assert.Equal(1, StringUtils.CompareVersions("1.10", "1.9"));
            Assert.Equal(-1, StringUtils.CompareVersions("1.2", "1.2.0"));
            Assert.Throws<FormatException>(() => StringUtils.CompareVersions("1.2a", "1.3"));
        }

        [Fact]
        public void ContactsReadBackWithTheirQuirks()
        {
            Contact named = new Contact() { EntryId = "id1", Name = "Ann", Phones = new List<Contact.Phone> { new Contact.Phone("5551234567", Contact.Phone.PhoneType.HomeFax), new Contact.Phone(" ", Contact.Phone.PhoneType.Car) } };
            Contact blank = new Contact() { Name = " ", Phones = new List<Contact.Phone>() };
            string fileName = Path.GetTempFileName();
            XmlUtils.SerializeList(new List<Contact> { named, blank }, "Contacts", fileName);

            List<Contact> read = XmlUtils.DeserializeList<Contact>(fileName);

            // Id reads back the same value as EntryId.
            Assert.Equal("id1", read[0].Id);
            Assert.Equal("Ann", read[0].Name);
            Assert.Equal("5551234567", read[0].Phones[0].Number);
            Assert.Equal("home fax", read[0].Phones[0].TypeName);
            // A blank phone number reads back as null but keeps its type.
            Assert.Null(read[0].Phones[1].Number);
            Assert.Equal(Contact.Phone.PhoneType.Car, read[0].Phones[1].Type);
            // A blank name reads back as "<Empty>", a missing EntryId as "", and an empty phone
            // list as null; a missing file gives null rather than an exception.
            Assert.Equal("<Empty>", read[1].Name);
            Assert.Equal("", read[1].EntryId);
            Assert.Null(read[1].Phones);
            Assert.Null(XmlUtils.DeserializeList<Contact>(fileName + ".missing"));
        }

        [Fact]
        public void AppendXmlFileCopiesItemsAndWritesOnlyWhenThereIsSomethingToAdd()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            string main = Path.Combine(folder, "main.xml");
            string add = Path.Combine(folder, "add.xml");
            XmlUtils.SerializeList(new List<Contact> { new Contact() { Name = "A" }, new Contact() { Name = "B" } }, "other", add);

            // A missing source adds nothing, and the target is not created when there is nothing
            // to add.
            Assert.Equal(0, XmlUtils.AppendXmlFile(main, add + ".missing"));
            Assert.False(File.Exists(main));

            // Each call appends both items again, and the target's root is items even though the
            // source's root was other.
            Assert.Equal(2, XmlUtils.AppendXmlFile(main, add));
            Assert.Equal(2, XmlUtils.AppendXmlFile(main, add));
            XmlDocument doc = new XmlDocument();
            doc.Load(main);
            Assert.Equal("items", doc.DocumentElement.Name);
            Assert.Equal(new[] { "A", "B", "A", "B" }, XmlUtils.DeserializeList<Contact>(main).Select(c => c.Name));
        }

        [Fact]
        public void EncodeDataFileWritesBase64AndRefusesAnExistingOutput()
        {
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
            string input = Path.GetTempFileName();
            File.WriteAllBytes(input, data);
            string output = input + ".b64";

            FaxUtils.EncodeDataFile(input, output);

            Assert.Equal(Convert.ToBase64String(data), File.ReadAllText(output));
            // An existing output file makes the encoder throw rather than overwrite it.
            Assert.Throws<IOException>(() => FaxUtils.EncodeDataFile(input, output));
        }

        [Fact]
        public void RecentNumbersKeepTenTrimmedMostRecentFirst()
        {
            AppContext context = new TestInstall(false).Context;

            context.SetLastNumber("555-000-0001");
            context.SetLastNumber("5550000002");
            // Adding a number already in the list, in any formatting, moves it to the front
            // instead of duplicating it.
            context.SetLastNumber("(555) 000 0001");
            Assert.Equal(new[] { "5550000001", "5550000002" }, context.GetLastNumbers());

            // Ten more numbers, 03 to 12, push out 01 and 02, so 12 is first and 03 is tenth.
            for (int i = 3; i <= 12; i++)
            {
                context.SetLastNumber("55500000" + i.ToString("00"));
            }
            List<string> numbers = context.GetLastNumbers();
            Assert.Equal(10, numbers.Count);
            Assert.Equal("5550000012", numbers[0]);
            Assert.Equal("5550000003", numbers[9]);

            // Removal matches after trimming, and an unknown number is ignored, which leaves 11
            // down to 03.
            context.RemoveLastNumber("555 000 0012");
            context.RemoveLastNumber("5559999999");
            Assert.Equal(Enumerable.Range(3, 9).Reverse().Select(i => "55500000" + i.ToString("00")), context.GetLastNumbers());
        }

        private class ProgressRecorder : FaxApiClientBase, IOperationProgressUIProvider
        {
            public readonly List<int> Percentages = new List<int>();

            /// <summary>
            /// The base is built without a context, which is enough for progress reporting; the
            /// recorder registers itself as its own progress UI.
            /// </summary>
            public ProgressRecorder() : base(null)
            {
                SetProgressUIProvider(this);
            }

            public void OnProgress(int percentage)
            {
                Percentages.Add(percentage);
            }

            public void Report(long done, long total)
            {
                reportProgress(done, total);
            }
        }

        [Fact]
        public void ProgressIsARoundedClampedPercentage()
        {
            ProgressRecorder recorder = new ProgressRecorder();

            // 1 of 3 rounds to 33 and 2 of 3 to 67. A zero total gives 0, 7 of 3 is clamped to
            // 100, and nothing is reported after DetachProgressUI.
            recorder.Report(1, 3);
            recorder.Report(2, 3);
            recorder.Report(0, 3);
            recorder.Report(5, 0);
            recorder.Report(7, 3);
            recorder.DetachProgressUI();
            recorder.Report(1, 2);

            Assert.Equal(new[] { 33, 67, 0, 0, 100 }, recorder.Percentages);
        }
    }
}
