// 003_Datev/src/Datev: the DATEV CTI simulator through its start, with DATEV's side played by the DATEV stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>One run of typed commands; "{call}" in a command stands for the call id last printed.</summary>
    public class DatevRun : TextReader
    {
        /// <summary>
        /// Commands handed out one per ReadLine, in the order given.
        /// </summary>
        private readonly Queue<string> mCommands;
        /// <summary>
        /// Collects the program's output with each command echoed before it. ReadLine scans it for
        /// call ids and Lines is split from it.
        /// </summary>
        private readonly StringWriter mOutput = new StringWriter();

        /// <summary>
        /// aWithDatev picks DatevArbeitsplatz.Program.Run (with the CTI side) or Datev.Program.Run
        /// alone. The whole program runs inside the constructor with this object as its input, so
        /// Lines is complete once construction returns.
        /// </summary>
        public DatevRun(bool aWithDatev, string aDataFolder, params string[] aCommands)
        {
            mCommands = new Queue<string>(aCommands);
            // The program finds its data folder through DATEV_SDD_DATA. Passing null leaves the
            // variable cleared.
            Environment.SetEnvironmentVariable("DATEV_SDD_DATA", aDataFolder);
            try
            {
                if (aWithDatev)
                    DatevArbeitsplatz.Program.Run(this, mOutput);
                else
                    Datev.Program.Run(this, mOutput);
            }
            finally
            {
                // The variable is cleared even when the run throws, so a later test does not
                // inherit this folder. It is set to null, not to any earlier value.
                Environment.SetEnvironmentVariable("DATEV_SDD_DATA", null);
            }
            // Empty lines are dropped, so positions in Lines count only non-empty lines, echoed
            // commands included.
            Lines = mOutput.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public List<string> Lines { get; }

        /// <summary>The call table as printed by the last "table" command, one array of columns per row.</summary>
        public List<string[]> Table => Lines.Skip(Lines.LastIndexOf("table") + 1).TakeWhile(l => Regex.IsMatch(l, @"^\d+;")).Select(l => l.Split(';')).ToList();

        /// <summary>
        /// Single throws unless exactly one line has this start, so tests that use it also check
        /// that the line is unique.
        /// </summary>
        public string Line(string aStart) => Lines.Single(l => l.StartsWith(aStart));

        /// <summary>
        /// Once the queue is empty, null signals end of input to the program.
        /// </summary>
        public override string ReadLine()
        {
            if (mCommands.Count == 0)
                return null;
            // Takes the last 36-character id printed after "CallID=" or "NewCall ". For example,
            // after "DATEV dial: CallID=<id>; ...", "drop {call}" becomes "drop <id>". With no id
            // printed yet, {call} becomes empty.
            var vCalls = Regex.Matches(mOutput.ToString(), @"(?:CallID=|NewCall )([0-9a-f-]{36})");
            string vCommand = mCommands.Dequeue().Replace("{call}", vCalls.Count > 0 ? vCalls[vCalls.Count - 1].Groups[1].Value : "");
            // The echo lets Table find the last "table" line and makes each command show in Lines
            // before its output.
            mOutput.WriteLine(vCommand);
            return vCommand;
        }
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own temp data folder,
    /// which Dispose deletes.
    /// </summary>
    public class DatevSimulatorTests : IDisposable
    {
        private readonly string mData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "datev-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Writes c1 (active, with two medium-1 numbers and a medium-2 entry), c2 (status 0), a
        /// contact with an empty id, and c3 (active, with no communications). It also writes one
        /// institution, FA-1, with one number.
        /// </summary>
        public DatevSimulatorTests()
        {
            File.WriteAllText(Path.Combine(mData, "KontaktDetail.xml"),
                "<Browse xmlns='http://xml.datev.de/SDD/Browse/v01_2'><KontaktDetails>"
                + Contact("c1", "1", "Zora Zahn", Phone(1, "0911 1", "Büro") + Phone(2, "zora@x.example", null) + Phone(1, "0170 2", null))
                + Contact("c2", "0", "Anna Alt", Phone(1, "089 3", null))
                + Contact("", "1", "Ohne Id", Phone(1, "089 4", null))
                + Contact("c3", "1", "Bernd Bau", "")
                + "</KontaktDetails></Browse>");
            File.WriteAllText(Path.Combine(mData, "TELEFONIE.xml"),
                "<Institutionen xmlns='http://xml.datev.de/inst/v01'><TELEFONIE ID='FA-1'><Name>Finanzamt</Name><Kommunikationen>" + Phone(1, "0911 1930", "Zentrale") + "</Kommunikationen></TELEFONIE></Institutionen>");
        }

        public void Dispose() => Directory.Delete(mData, true);

        private static string Contact(string aId, string aStatus, string aName, string aPhones) =>
            $"<KontaktDetail ID='{aId}' Status='{aStatus}'><Kontakt><Langname>{aName}</Langname><Kommunikationen>{aPhones}</Kommunikationen></Kontakt></KontaktDetail>";

        private static string Phone(int aMedium, string aNumber, string aNote) =>
            $"<Kommunikation><Medium>{aMedium}</Medium><Nummer>{aNumber}</Nummer>" + (aNote == null ? "" : $"<Notiz>{aNote}</Notiz>") + "</Kommunikation>";

        [Fact]
        public void StartLoadsTheListsSortedByNameWithTheirPhones()
        {
            var vRun = new DatevRun(true, mData, "contacts", "active", "institutions", "dial 0911 Zora", "help");

            // Three contacts, so the empty-id one is not counted. Two are active because c2 has
            // status 0.
            Assert.Equal("3 contacts, 2 active, 1 institutions; type help for the commands", vRun.Lines[0]);
            // Lines[1] is the echoed "contacts". The list is sorted by name, shows only medium-1
            // numbers with their note in parentheses, and still lists c3 with no number.
            Assert.Equal(new[] { "1. Anna Alt [c2]: 089 3", "2. Bernd Bau [c3]: ", "3. Zora Zahn [c1]: 0911 1 (Büro), 0170 2" }, vRun.Lines.Skip(2).Take(3));
            Assert.Equal(new[] { "1. Bernd Bau [c3]: ", "2. Zora Zahn [c1]: 0911 1 (Büro), 0170 2" }, vRun.Lines.Skip(6).Take(2));
            Assert.Equal("1. Finanzamt [FA-1]: 0911 1930 (Zentrale)", vRun.Lines[9]);
            // Lines[10] is the echoed dial and Lines[11] its result. This follows from the order:
            // summary, 3 contacts, 2 active and 1 institution, each list after its echoed command.
            Assert.StartsWith("DATEV dial: CallID=", vRun.Lines[11]);
            Assert.Equal("Commands:", vRun.Lines[13]);
        }

        [Fact]
        public void DatevDialsAsksForTheCallDataAndDrops()
        {
            // Every word after the number forms the name, so the dial carries "Zora Zahn".
            var vRun = new DatevRun(true, mData, "dial 0911 Zora Zahn", "getcalldata {call}", "getcalldata unknown", "drop {call}", "table");

            string vDial = vRun.Line("DATEV dial: ");
            Assert.Matches("CallID=[0-9a-f-]{36}; CalledNumber=0911; Adressatenname=Zora Zahn; .*CallState=eCSOffered; Direction=eDirOutgoing; ", vDial);
            // 12 and 19 are the lengths of "DATEV dial: " and "DATEV getcalldata: ", so
            // getcalldata for the dialled id returns the same data as the dial.
            Assert.Equal(vDial.Substring(12), vRun.Lines.First(l => l.StartsWith("DATEV getcalldata: ")).Substring(19));
            // An unknown id still answers, with empty number and name.
            Assert.Contains("DATEV getcalldata: CallID=unknown; CalledNumber=; Adressatenname=;", vRun.Lines.Last(l => l.StartsWith("DATEV getcalldata: ")));
            Assert.Equal(new[] { "Dial", "GetCallData", "Drop" }, vRun.Table.Select(r => r[1]));
            Assert.Equal(new[] { "0911", "", "Zora Zahn" }, vRun.Table[2].Skip(3).Take(3));
            // In the Drop row, columns 8 and 9 hold direction and state.
            Assert.Equal(new[] { "Ausgehend", "Abwesend" }, vRun.Table[2].Skip(8).Take(2));
        }

        [Fact]
        public void CallEventsReachDatevWithTheCallDataAndAddRows()
        {
            // "0170 2" matches c1's second number. After "source institutionen",
            // "calladressatchanged {call} 1" picks the first institution, FA-1.
            var vRun = new DatevRun(true, mData, "newcall 0170 2", "callstatechanged {call} Verbunden", "source institutionen", "calladressatchanged {call} 1",
                "newjournal {call}", "drop {call}", "table");

            Assert.Matches("^DATEV NewCall: CallID=[0-9a-f-]{36}; CalledNumber=0170 2; Adressatenname=Zora Zahn; AdressatenId=c1; CallState=eCSOffered; Direction=eDirIncoming; .*Note=Bemerkung \\d+; DataSource=DATEV_Adressaten", vRun.Line("DATEV NewCall: "));
            Assert.Contains("CallState=eCSConnected", vRun.Line("DATEV CallStateChanged: "));
            Assert.Contains("Adressatenname=Finanzamt; AdressatenId=FA-1; CallState=eCSConnected", vRun.Line("DATEV CallAdressatChanged: "));
            Assert.Contains("Adressatenname=Finanzamt; AdressatenId=FA-1; CallState=eCSConnected; Direction=eDirIncoming", vRun.Line("DATEV NewJournal: "));
            Assert.Equal(new[] { "NewCall", "CallStateChanged", "CallAdressatChanged", "NewJournal", "Drop" }, vRun.Table.Select(r => r[1]));
            // Column 10 of the Drop row equals that of the NewCall row, so the note set on the new
            // call carries through to the end. Columns 3 to 5 keep the number and the institution
            // chosen later.
            Assert.Equal(new[] { "0170 2", "FA-1", "Finanzamt", "Beendet", vRun.Table[0][10] }, new[] { vRun.Table[4][3], vRun.Table[4][4], vRun.Table[4][5], vRun.Table[4][9], vRun.Table[4][10] });
        }

        [Fact]
        public void RecordWritesEveryStepWithTheCallDataUntilQuit()
        {
            string vScript = Path.Combine(mData, "script.txt");
            var vRun = new DatevRun(true, mData, "record " + vScript, "newcall 0911 1", "callstatechanged {call} Verbunden", "quit", "newjournal {call}");

            Assert.Contains("Recording to " + vScript, vRun.Lines);
            // The echoed command is lowercase "newcall", so only the program's own "NewCall " line
            // matches. Substring(8) cuts off "NewCall " and leaves the id.
            string vCall = vRun.Line("NewCall ").Substring(8);
            string[] vSteps = File.ReadAllLines(vScript);
            // Two steps only: the newjournal queued after quit leaves nothing in the file.
            Assert.Equal(2, vSteps.Length);
            Assert.Matches("^NewCall;" + vCall + ";;eDirIncoming;[0-9.]{10} [0-9:]{8};[0-9.]{10} [0-9:]{8};eCSOffered;Zora Zahn;c1;DATEV_Adressaten;0911 1;Bemerkung \\d+$", vSteps[0]);
            Assert.Matches("^CallStateChanged;" + vCall + ";;eDirIncoming;.*;eCSConnected;Zora Zahn;c1;", vSteps[1]);
        }

        [Fact]
        public void TheSimulatorAloneReportsWhatIsMissing()
        {
            // Without the CTI side, a new call reports that no system answers and adds no row.
            var vNoDatev = new DatevRun(false, mData, "newcall 0911 1", "table");
            Assert.Contains("Error: Kein antwortendes DATEV-System gefunden", vNoDatev.Lines);
            Assert.Empty(vNoDatev.Table);

            // The expected lines hold no echoed "table", so with no data folder the run reads no
            // command after its start.
            var vNoData = new DatevRun(false, null, "table");
            Assert.Equal(new[] { "Error: The DATEV data service is not reachable: DATEV_SDD_DATA names no data folder", "0 contacts, 0 active, 0 institutions; type help for the commands" }, vNoData.Lines);
        }

        [Fact]
        public void CallTableRoundTripsThroughCsvAndXml()
        {
            string vCsv = Path.Combine(mData, "table.csv"), vXml = Path.Combine(mData, "table.xml");
            // The header line comes first. The note field is quoted because it holds a semicolon,
            // and its inner quotes are doubled.
            File.WriteAllLines(vCsv, new[] { "header", "NewCall;c1;0911 1;a1;Zora Zahn;05.06.2024 10:00:00;13.06.2024 10:05:00;Eingehend;Beendet;\"Bemerkung; \"\"1\"\"\";s1;DATEV_Adressaten;638532000000000000" });
            CultureInfo vCulture = CultureInfo.CurrentCulture;
            // The run uses the invariant culture, and the finally block puts the test thread's
            // culture back afterwards.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // After a CSV import and a new call, the table goes out to XML and back, then to
                // CSV and back. The last export targets a folder that does not exist.
                var vRun = new DatevRun(true, mData, "importcsv " + vCsv, "newcall 0911 1", "exportxml " + vXml, "table", "importxml " + vXml, "table", "exportcsv " + vCsv, "importcsv " + vCsv, "table", "exportcsv " + Path.Combine(mData, "none", "t.csv"));

                // Gathers every table printed after an echoed "table", in order.
                var vTables = vRun.Lines.Select((l, i) => l == "table" ? i : -1).Where(i => i >= 0).Select(i => vRun.Lines.Skip(i + 1).TakeWhile(l => Regex.IsMatch(l, @"^\d+;")).ToList()).ToList();
                // The imported row gets index 0 and keeps every field as written, including the
                // quoting of the note.
                Assert.Equal("0;NewCall;c1;0911 1;a1;Zora Zahn;05.06.2024 10:00:00;13.06.2024 10:05:00;Eingehend;Beendet;\"Bemerkung; \"\"1\"\"\";s1;DATEV_Adressaten;638532000000000000", vTables[0][0]);
                Assert.Equal(vTables[0], vTables[1]);
                Assert.Equal(vTables[0], vTables[2]);
                // Exporting into the missing folder ends the output with an error line instead of
                // a crash.
                Assert.StartsWith("Error: ", vRun.Lines.Last());
            }
            finally
            {
                CultureInfo.CurrentCulture = vCulture;
            }
        }

        [Fact]
        public void AContactWithoutALongNameComesFirst()
        {
            // c4 has a Kurzname but no Langname and no Kommunikationen element.
            File.WriteAllText(Path.Combine(mData, "KontaktDetail.xml"), "<Browse xmlns='http://xml.datev.de/SDD/Browse/v01_2'><KontaktDetails>"
                + Contact("c1", "1", "Zora Zahn", "") + "<KontaktDetail ID='c4' Status='1'><Kontakt><Kurzname>Ohne</Kurzname></Kontakt></KontaktDetail>" + Contact("c2", "1", "Anna Alt", "")
                + "</KontaktDetails></Browse>");

            var vRun = new DatevRun(false, mData, "contacts");

            // c4 sorts first with an empty name. The institution count of 1 comes from the
            // TELEFONIE.xml written in the constructor.
            Assert.Equal(new[] { "3 contacts, 3 active, 1 institutions; type help for the commands", "contacts", "1.  [c4]: ", "2. Anna Alt [c2]: ", "3. Zora Zahn [c1]: " }, vRun.Lines);
        }

        [Fact]
        public void ComModesDecideWhatDatevReaches()
        {
            // Each com command switches what the dial side reaches. Only the dial in Connected
            // mode gets through.
            var vRun = new DatevRun(true, mData, "com disconnected", "dial 0911 A", "com tel003", "dial 0911 B", "getcalldata x", "com tel009", "dial 0911 C", "com connected", "dial 0911 D", "table");

            Assert.Equal(new[]
            {
                "COM mode Disconnected, result 0x00000000",
                "DATEV dial failed: COMException: no CTI adapter registered",
                "COM mode TEL003, result 0x00000000",
                "DATEV dial failed: InvalidCastException: the object registered under the simulator's CLSID has no IDatevCtiControl",
                "DATEV getcalldata failed: InvalidCastException: the object registered under the simulator's CLSID has no IDatevCtiHistory",
                "COM mode TEL009, result 0x00000000",
                "DATEV dial failed: TEL009Exception: Testexception #TEL009",
                "COM mode Connected, result 0x00000000",
            }, vRun.Lines.Where(l => l.StartsWith("COM mode") || l.Contains("failed")));
            // Only dial D left a row; column 5 holds the name given to dial.
            Assert.Equal("D", vRun.Table.Single()[5]);
        }
    }
}
