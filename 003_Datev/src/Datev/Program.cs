/*
 * The start of the DATEV CTI simulator: creates BL (which registers the adapter for the DATEV office
 * software), loads the contact and institution lists, then reads typed commands until quit, one per
 * BL operation; "help" prints them (CtiSimResource.HelpContent). "record" starts a script recording,
 * which BL ends when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Datev.Cti.Buddylib;
using Datev.Cti.CTI_Script.Recorder;
using Datev.Cti.CTI_Script.Writer.Interface;

namespace Datev
{
    public static class Program
    {
        public static void Main()
        {
            Run(Console.In, Console.Out);
        }

        /// <summary>
        /// Takes its reader and writer as parameters, so a session can be scripted. A failed
        /// contact load is printed and the session goes on, but a failed institution load leaves
        /// Run, with bl still disposed by the using block. The loop ends on quit or at the end of
        /// input.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            using (BL bl = new BL())
            {
                try
                {
                    bl.LoadAdressaten();
                }
                catch (Exception e)
                {
                    output.WriteLine("Error: " + e.Message);
                }
                bl.LoadInstitutionen();
                output.WriteLine(bl.AllAdressatenList.Count + " contacts, " + bl.OnlyActiveAdressatenList.Count + " active, " + bl.InstitutionenList.Count + " institutions; type help for the commands");

                string line;
                // The quit flag is checked before each read, so quit takes effect without waiting
                // for another line.
                while (!bl.m_bQuit && (line = input.ReadLine()) != null)
                {
                    // A null separator array splits on any whitespace, and RemoveEmptyEntries
                    // drops runs of spaces, so blank lines are skipped.
                    string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    // rest keeps the inner spacing that args loses: for "exportcsv my calls.csv",
                    // args are "my" and "calls.csv", while rest is "my calls.csv".
                    string rest = line.Trim().Substring(words[0].Length).Trim();
                    try
                    {
                        // Commands match regardless of case. Any exception, a missing argument
                        // included, prints an error and the loop goes on.
                        Execute(bl, words[0].ToLowerInvariant(), words.Skip(1).ToArray(), rest, output);
                    }
                    catch (Exception e)
                    {
                        output.WriteLine("Error: " + e.Message);
                    }
                }
            }
        }

        private static void Execute(BL bl, string command, string[] args, string rest, TextWriter output)
        {
            switch (command)
            {
                case "contacts": Show(bl.AllAdressatenList, output); break;
                case "active": Show(bl.OnlyActiveAdressatenList, output); break;
                case "institutions": Show(bl.InstitutionenList, output); break;
                case "source":
                    // Any other word leaves the source unchanged, but the current source is still
                    // printed.
                    if (rest.Equals("institutionen", StringComparison.OrdinalIgnoreCase))
                        bl.SetDataSourceOnDATEV_Institutionen();
                    else if (rest.Equals("adressaten", StringComparison.OrdinalIgnoreCase))
                        bl.SetDataSourceOnDATEV_Adressaten();
                    output.WriteLine("Data source: " + bl.dataSource);
                    break;
                case "newcall":
                    // A new call starts as offered and incoming.
                    CallData call = new CallData { CallID = Guid.NewGuid().ToString(), CalledNumber = rest, Direction = ENUM_DIRECTION.eDirIncoming, CallState = ENUM_CALLSTATE.eCSOffered, Begin = DateTime.Now, DataSource = bl.dataSource, Note = bl.GenerateBemerkung() };
                    // End equals Begin until a finishing state change stamps it.
                    call.End = call.Begin;
                    // The caller lookup is an exact string match against the numbers in the
                    // current source list. The first match wins, and no match leaves the addressee
                    // fields null.
                    CtiListItem caller = SourceList(bl).FirstOrDefault(i => i.kommunikationen.Any(k => k.Telefonnummer == rest));
                    if (caller != null)
                    {
                        call.AdressatenId = caller.Id;
                        call.Adressatenname = caller.Name;
                    }
                    output.WriteLine("NewCall " + call.CallID);
                    bl.NewCall(call, true);
                    break;
                case "newjournal": bl.NewJournal(LastCallData(bl, args[0]), true); break;
                case "callstatechanged":
                    CallData changed = LastCallData(bl, args[0]);
                    // The typed state text goes through CallTableData's strCallState setter to
                    // become the enum value.
                    changed.CallState = new CallTableData { strCallState = args[1] }.CallState;
                    // Only the finished and absence states stamp the end time; other states keep
                    // the earlier End.
                    if (changed.CallState == ENUM_CALLSTATE.eCSFinished || changed.CallState == ENUM_CALLSTATE.eCSAbsence)
                        changed.End = DateTime.Now;
                    bl.CallStateChanged(changed, true);
                    break;
                case "calladressatchanged":
                    CallData other = LastCallData(bl, args[0]);
                    // The index is 1-based, as Show numbers the list, so 0 or a number past the
                    // end throws and is reported.
                    CtiListItem item = SourceList(bl)[int.Parse(args[1]) - 1];
                    other.AdressatenId = item.Id;
                    other.Adressatenname = item.Name;
                    other.DataSource = bl.dataSource;
                    bl.CallAdressatChanged(other, true);
                    break;
                case "table":
                    foreach (CallTableData row in bl.TableData)
                        output.WriteLine(row.Index + ";" + row.CSVExport());
                    break;
                case "exportcsv": bl.ExportCSV(rest); break;
                case "importcsv": bl.ImportCSV(rest); break;
                case "exportxml": bl.ExportXML(rest); break;
                case "importxml": bl.ImportXML(rest); break;
                case "com":
                    // Enum.Parse ignores case. The printed mode is TEL009 whenever showTEL09 is
                    // set, otherwise the toggle state, and the result is printed as eight hex
                    // digits.
                    uint result = bl.SetCOMSystem((ComToggleState)Enum.Parse(typeof(ComToggleState), rest, true));
                    output.WriteLine("COM mode " + (bl.showTEL09 ? ComToggleState.TEL009 : bl.comToggleState) + ", result 0x" + result.ToString("X8"));
                    break;
                case "record":
                    // Each record command replaces any earlier writer in bl.
                    bl.scriptWriter = new ScriptWriter(new ScriptRecorder());
                    output.WriteLine(bl.scriptWriter.StartRecording(rest) ? "Recording to " + rest : "Recording to " + rest + " could not start");
                    break;
                case "help": output.WriteLine(CtiSimResource.HelpContent); break;
                case "quit": bl.m_bQuit = true; break;
                default: output.WriteLine("Unknown command " + command + "; type help"); break;
            }
        }

        private static List<CtiListItem> SourceList(BL bl)
        {
            // Institutions when that source is selected, otherwise all contacts, inactive ones
            // included.
            return bl.dataSource == BL.DataSourceInstitutionen ? (List<CtiListItem>)bl.InstitutionenList : bl.AllAdressatenList;
        }

        /// <summary>The call's data as its last row in the call table holds it.</summary>
        private static CallData LastCallData(BL bl, string callID)
        {
            // A fresh CallData is built from the row, so changes made to it by the commands leave
            // the table row itself untouched. An unknown id throws.
            CallTableData row = bl.TableData.LastOrDefault(r => r.CallID == callID);
            if (row == null)
                throw new ArgumentException("No call " + callID + " in the call table");
            return new CallData { CallID = row.CallID, SyncID = row.SyncID, Direction = row.Direction, Begin = row.Begin, End = row.End, CallState = row.CallState, Adressatenname = row.Adressatenname, AdressatenId = row.AdressatenID, DataSource = row.DataSource, CalledNumber = row.CalledNumber, Note = row.Note };
        }

        private static void Show(List<CtiListItem> list, TextWriter output)
        {
            // Numbers from 1 to match calladressatchanged, and a number's note is shown in
            // parentheses only when it is not null.
            for (int i = 0; i < list.Count; i++)
                output.WriteLine((i + 1) + ". " + list[i].Name + " [" + list[i].Id + "]: " + string.Join(", ", list[i].kommunikationen.Select(k => k.Telefonnummer + (k.TelefonBemerkung == null ? "" : " (" + k.TelefonBemerkung + ")"))));
        }
    }
}
