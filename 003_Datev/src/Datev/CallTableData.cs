/*
 * Holds one call journal row and converts it to and from a semicolon-separated line and to and
 * from XML attributes. Typed properties store the values. The str-prefixed properties turn them
 * into text and back: action names, German words for direction and call state, dates as
 * "dd.MM.yyyy HH:mm:ss" in the invariant culture, and the timestamp as ticks. CSVImport splits a
 * line with CSVSplit and passes each column through those setters. CSVExport joins the values in
 * the same column order and quotes free-text fields through CSVField. XMLImport reads attributes
 * from an XElement, and XMLExport writes the same attribute names onto an XmlElement.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Xml.Linq;

namespace Datev
{
    internal class CallTableData
    {
        /// <summary>
        /// Set by ControlImpl.OnDrop from a counter; it is not part of the CSV or XML form, so it
        /// is lost on a round trip.
        /// </summary>
        private int m_Index;
		private ActionType m_Action;
		private string m_CallID;
        private string m_CalledNumber;
		private string m_AdressatenID;
		private string m_Adressatenname;
		private DateTime m_Begin;
		private DateTime m_End;
		private Datev.Cti.Buddylib.ENUM_DIRECTION m_Direction;
		private Datev.Cti.Buddylib.ENUM_CALLSTATE m_CallState;
		private string m_Note;
		private string m_SyncID;
		private string m_DataSource;
		private DateTime timeStamp;
        /// <summary>
        /// Used by CSVExport, CSVField and CSVSplit alike, so a line written by one instance splits
        /// back into the same columns.
        /// </summary>
        private char m_Separator = ';';

        /// <summary>
        /// Each member's numeric value is the array index CSVImport reads, from ACTION = 0 to
        /// TIMESTAMP = 12, and it matches the order CSVExport writes. A line with fewer than 13
        /// columns makes CSVImport throw IndexOutOfRangeException.
        /// </summary>
        private enum CallTableColumns
        {
            ACTION,
            CALLID,
            CALLEDNUMBER,
			ADRESSATENID,
			ADRESSATENNAME,
			BEGIN,
			END,
			DIRECTION,
			CALLSTATE,
			NOTE,
			SYNCID,
			DATASOURCE,
			TIMESTAMP
        }

        internal int Index
        {
            get
            {
                return m_Index;
            }
            set
            {
                m_Index = value;
            }
        }

		internal ActionType Action
		{
			get
			{
				return m_Action;
			}
			set
			{
				m_Action = value;
			}
		}

		/// <summary>
		/// The getter returns an empty string for any action outside the seven listed.
		/// </summary>
		internal string strAction
		{
			get
			{
				switch (m_Action)
				{
					case ActionType.Dial:
						return "Dial";
					case ActionType.Drop:
						return "Drop";
					case ActionType.NewCall:
						return "NewCall";
					case ActionType.NewJournal:
						return "NewJournal";
					case ActionType.CallStateChanged:
						return "CallStateChanged";
					case ActionType.CallAdressatChanged:
						return "CallAdressatChanged";
					case ActionType.GetCallData:
						return "GetCallData";
					default:
						return "";
				}
			}
			set
			{
				// Matching is case-insensitive after trimming, so "  NewCall " selects NewCall.
				// Unknown text throws ArgumentOutOfRangeException, and a null value throws
				// NullReferenceException at ToLower.
				string actionString = value.ToLower();
				actionString = actionString.Trim();

				switch (actionString)
				{
					case "dial":
						m_Action = ActionType.Dial;
						break;
					case "drop":
						m_Action = ActionType.Drop;
						break;
					case "newcall":
						m_Action = ActionType.NewCall;
						break;
					case "newjournal":
						m_Action = ActionType.NewJournal;
						break;
					case "callstatechanged":
						m_Action = ActionType.CallStateChanged;
						break;
					case "calladressatchanged":
						m_Action = ActionType.CallAdressatChanged;
						break;
					case "getcalldata":
						m_Action = ActionType.GetCallData;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}

		internal string CallID
		{
			get
			{
				return m_CallID;
			}
			set
			{
				m_CallID = value;
			}
		}

        internal string CalledNumber
        {
            get
            {
                return m_CalledNumber;
            }
            set
            {
                m_CalledNumber = value;
            }
        }
		internal string AdressatenID
		{
			get
			{
				return m_AdressatenID;
			}
			set
			{
				m_AdressatenID = value;
			}
		}
		internal string Adressatenname
		{
			get
			{
				return m_Adressatenname;
			}
			set
			{
				m_Adressatenname = value;
			}
		}
		internal string strBegin
		{
			get
			{
				return m_Begin.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
			}
			set
			{
				// When parsing fails, TryParseExact has already written DateTime.MinValue into
				// m_Begin before the exception is thrown. For example, "5.3.2020 10:00:00" fails
				// because the format needs two-digit day and month.
				if (!DateTime.TryParseExact(value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out m_Begin))
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}
		internal DateTime Begin
		{
			get
			{
				return m_Begin;
			}
			set
			{
				m_Begin = value;
			}
		}
		/// <summary>
		/// Eingehend maps to incoming, Ausgehend to outgoing and Unbekannt to unknown. The getter
		/// returns an empty string for any other direction value.
		/// </summary>
		internal string strDirection
		{
			get
			{
				switch (m_Direction)
				{
                    case Datev.Cti.Buddylib.ENUM_DIRECTION.eDirIncoming:
						return "Eingehend";
					case Datev.Cti.Buddylib.ENUM_DIRECTION.eDirOutgoing:
						return "Ausgehend";
					case Datev.Cti.Buddylib.ENUM_DIRECTION.eDirUnknown:
						return "Unbekannt";
					default:
						return "";
				}
			}

			set
			{
				// Case-insensitive after trimming, so "AUSGEHEND" is accepted; any other word
				// throws ArgumentOutOfRangeException.
				string direction = value.ToLower();
				direction = direction.Trim();
				switch (direction)
				{
					case "eingehend":
						m_Direction = Datev.Cti.Buddylib.ENUM_DIRECTION.eDirIncoming;
						break;
					case "ausgehend":
						m_Direction = Datev.Cti.Buddylib.ENUM_DIRECTION.eDirOutgoing;
						break;
					case "unbekannt":
						m_Direction = Datev.Cti.Buddylib.ENUM_DIRECTION.eDirUnknown;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
		internal Datev.Cti.Buddylib.ENUM_DIRECTION Direction
		{
			get
			{
				return m_Direction;
			}
			set
			{
				m_Direction = value;
			}
		}
		/// <summary>
		/// Abwesend maps to absence, Verbunden to connected, Beendet to finished and Rufend to
		/// offered. The setter matches these words case-insensitively and throws on anything else.
		/// </summary>
		internal string strCallState
		{
			get
			{
				switch (m_CallState)
				{
					case Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSAbsence:
						return "Abwesend";
					case Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSConnected:
						return "Verbunden";
					case Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSFinished:
						return "Beendet";
					case Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSOffered:
						return "Rufend";
					default:
						return "";
				}
			}

			set
			{
				string callState = value.ToLower();
				callState = callState.Trim();
				switch (callState)
				{
					case "abwesend":
						m_CallState = Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSAbsence;
						break;
					case "verbunden":
						m_CallState = Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSConnected;
						break;
					case "beendet":
						m_CallState = Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSFinished;
						break;
					case "rufend":
						m_CallState = Datev.Cti.Buddylib.ENUM_CALLSTATE.eCSOffered;
						break;
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
		internal Datev.Cti.Buddylib.ENUM_CALLSTATE CallState
		{
			get
			{
				return m_CallState;
			}
			set
			{
				m_CallState = value;
			}
		}
		internal string Note
		{
			get
			{
				return m_Note;
			}
			set
			{
				m_Note = value;
			}
		}
		internal string SyncID
		{
			get
			{
				return m_SyncID;
			}
			set
			{
				m_SyncID = value;
			}
		}
		internal string DataSource
		{
			get
			{
				return m_DataSource;
			}
			set
			{
				m_DataSource = value;
			}
		}
		internal DateTime End
		{
			get
			{
				return m_End;
			}
			set
			{
				m_End = value;
			}
		}

		internal string strEnd
		{
			get
			{
				// If the end is not later than the begin, the begin text is returned instead. For
				// example, with Begin 10:00:05 and End still DateTime.MinValue, strEnd gives the
				// Begin text, so written data never shows an end before the begin.
				if (m_End <= m_Begin)
				{
					return strBegin;
				}
				else
					return m_End.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
			}

			set
			{
				// As with strBegin, a failed parse leaves m_End at DateTime.MinValue before the
				// throw.
				if (!DateTime.TryParseExact(value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out m_End))
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

		internal DateTime TimeStamp
		{
			get
			{
				return timeStamp;
			}
			set
			{
				timeStamp = value;
			}
		}

		internal string strTimeStamp
		{
			get
			{
				// Written as the decimal tick count. For example, "0" reads back as 01.01.0001
				// 00:00:00.
				return timeStamp.Ticks.ToString();
			}
			set
			{
				long result;
				// Non-numeric text throws here. A negative tick count, or one beyond DateTime's
				// range, makes the DateTime constructor throw ArgumentOutOfRangeException as well.
				if (long.TryParse(value, out result))
				{
					timeStamp = new DateTime(result);
				}
				else
				{
					throw new ArgumentOutOfRangeException();
				}
			}
		}

        internal void CSVImport(string csvText)
        {
            // The fields are assigned in a different order from the columns, which is fine because
            // each one is read by its enum index. If a setter throws, the fields assigned before
            // it keep their new values.
            string[] arrSubstrings = CSVSplit(csvText);
			strAction = arrSubstrings[(int)CallTableColumns.ACTION];
			CallID = arrSubstrings[(int)CallTableColumns.CALLID];
			AdressatenID = arrSubstrings[(int)CallTableColumns.ADRESSATENID];
			Adressatenname = arrSubstrings[(int)CallTableColumns.ADRESSATENNAME];
			CalledNumber = arrSubstrings[(int)CallTableColumns.CALLEDNUMBER];
			DataSource = arrSubstrings[(int)CallTableColumns.DATASOURCE];
			Note = arrSubstrings[(int)CallTableColumns.NOTE];
			SyncID = arrSubstrings[(int)CallTableColumns.SYNCID];
			strBegin = arrSubstrings[(int)CallTableColumns.BEGIN];
			strDirection = arrSubstrings[(int)CallTableColumns.DIRECTION];
			strCallState = arrSubstrings[(int)CallTableColumns.CALLSTATE];
			strEnd = arrSubstrings[(int)CallTableColumns.END];
			strTimeStamp = arrSubstrings[(int)CallTableColumns.TIMESTAMP];
        }

        /// <summary>
        /// The action column uses the enum's own member name, which the strAction setter reads back
        /// case-insensitively. A null string field is concatenated as empty text. The formatted
        /// date, direction and state columns are not passed through CSVField because their text
        /// contains neither the separator nor a quote.
        /// </summary>
        internal string CSVExport()
        {
            string returnValue = String.Empty;

			returnValue = returnValue + Action.ToString() + m_Separator;
			returnValue = returnValue + CSVField(CallID) + m_Separator;
			returnValue = returnValue + CSVField(CalledNumber) + m_Separator;
			returnValue = returnValue + CSVField(AdressatenID) + m_Separator;
			returnValue = returnValue + CSVField(Adressatenname) + m_Separator;
			returnValue = returnValue + strBegin + m_Separator;
			returnValue = returnValue + strEnd + m_Separator;
			returnValue = returnValue + strDirection + m_Separator;
			returnValue = returnValue + strCallState + m_Separator;
			returnValue = returnValue + CSVField(Note) + m_Separator;
			returnValue = returnValue + CSVField(SyncID) + m_Separator;
			returnValue = returnValue + CSVField(DataSource) + m_Separator;
			returnValue = returnValue + strTimeStamp;

			return returnValue;
        }

		/// <summary>
		/// A value that holds the separator or a quote is quoted, with its quotes doubled, so that
		/// CSVSplit gives it back whole.
		/// </summary>
		private string CSVField(string value)
		{
			// Null and plain values come back unchanged. For example, a;b"c becomes "a;b""c".
			if (value == null || (value.IndexOf(m_Separator) < 0 && value.IndexOf('"') < 0))
			{
				return value;
			}
			return "\"" + value.Replace("\"", "\"\"") + "\"";
		}

		/// <summary>
		/// Splits a line at the separators outside quotes; a quote opens a value only at its start,
		/// and a doubled quote inside it stands for one quote.
		/// </summary>
		private string[] CSVSplit(string csvText)
		{
			// Example: "x;y";z gives x;y and z. The first quote opens the value, the separator
			// inside the quotes is kept, and the closing quote ends the quoted section.
			List<string> values = new List<string>();
			StringBuilder value = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < csvText.Length; i++)
			{
				char c = csvText[i];
				// Inside quotes, two quotes in a row add one quote and skip the second, so "a""b"
				// yields a"b.
				if (quoted && c == '"' && i + 1 < csvText.Length && csvText[i + 1] == '"')
				{
					value.Append(c);
					i++;
				}
				else if (c == '"' && (quoted || value.Length == 0))
				{
					quoted = !quoted;
				}
				else if (c == m_Separator && !quoted)
				{
					values.Add(value.ToString());
					value.Clear();
				}
				else
				{
					value.Append(c);
				}
			}
			// The text after the last separator is always added, so a line with 12 separators
			// gives 13 values and an empty line gives one empty value.
			values.Add(value.ToString());
			return values.ToArray();
		}

		 /// <summary>
		 /// Begin and End are optional; when either is missing, that field keeps its earlier value.
		 /// Every other attribute must be present, because reading .Value from a missing attribute
		 /// throws NullReferenceException.
		 /// </summary>
		 internal void XMLImport(XElement node)
        {
			if (node == null)
			{
				throw new ArgumentNullException();
			}
			strAction = node.Attribute("Action").Value;
			CallID = node.Attribute("CallID").Value;
			CalledNumber = node.Attribute("CalledNumber").Value;
			AdressatenID = node.Attribute("AdressatenID").Value;
			Adressatenname = node.Attribute("AdressatenName").Value;
			if (node.Attribute("Begin") != null)
			{
				strBegin = node.Attribute("Begin").Value;
			}
			if (node.Attribute("End") != null)
			{
				strEnd = node.Attribute("End").Value;
			}
			strCallState = node.Attribute("CallState").Value;
			strDirection = node.Attribute("Direction").Value;
			Note = node.Attribute("Note").Value;
			SyncID = node.Attribute("SyncID").Value;
			DataSource = node.Attribute("DataSource").Value;
			strTimeStamp = node.Attribute("TimeStamp").Value;
        }

        /// <summary>
        /// Writes the 13 attribute names that XMLImport reads. SetAttributeNode replaces an
        /// existing attribute with the same name, so exporting twice onto one node does not
        /// duplicate attributes. End is written through strEnd, so it equals Begin unless it is
        /// later.
        /// </summary>
        internal void XMLExport(System.Xml.XmlDocument xmldoc, System.Xml.XmlElement node)
        {
			System.Xml.XmlAttribute xmlAttribute = xmldoc.CreateAttribute("Action");
			xmlAttribute.Value = strAction;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("CallID");
			xmlAttribute.Value = CallID;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("CalledNumber");
			xmlAttribute.Value = CalledNumber;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("AdressatenID");
			xmlAttribute.Value = AdressatenID;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("AdressatenName");
			xmlAttribute.Value = Adressatenname;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("Begin");
			xmlAttribute.Value = strBegin;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("CallState");
			xmlAttribute.Value = strCallState;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("Direction");
			xmlAttribute.Value = strDirection;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("End");
			xmlAttribute.Value = strEnd;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("Note");
			xmlAttribute.Value = Note;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("SyncID");
			xmlAttribute.Value = SyncID;
			node.SetAttributeNode(xmlAttribute);

			xmlAttribute = xmldoc.CreateAttribute("DataSource");
			xmlAttribute.Value = DataSource;
			node.SetAttributeNode(xmlAttribute);
			
			xmlAttribute = xmldoc.CreateAttribute("TimeStamp");
			xmlAttribute.Value = strTimeStamp;
			node.SetAttributeNode(xmlAttribute);
		}
	}
}
