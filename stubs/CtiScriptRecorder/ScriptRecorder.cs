/*
 * Stand-in for the outside script recorder that the DATEV CTI simulator's ScriptWriter drives by
 * reflection (the real one isn't in the tree). It writes one line per recorded step to the file
 * given to StartRecording: the method, then the call's data fields, ';'-separated. The simulator
 * compiles this file in (see Datev.csproj).
 */
using System;
using System.Globalization;
using System.IO;
using Datev.Cti.Buddylib;
using Datev.Cti.CTI_Script.Writer.Interface;

namespace Datev.Cti.CTI_Script.Recorder
{
	public class ScriptRecorder
	{
		private StreamWriter writer = null;

		/// <summary>Opens scriptPath for the steps; false when it can't be opened.</summary>
		public bool StartRecording(string scriptPath)
		{
			try
			{
				writer = new StreamWriter(scriptPath) { AutoFlush = true };
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void RecordStep(CtiMethodes methode, IDatevCtiData callData)
		{
			if (writer == null)
				return;
			writer.WriteLine(string.Join(";", methode, callData.CallID, callData.SyncID, callData.Direction, Date(callData.Begin), Date(callData.End),
				callData.CallState, callData.Adressatenname, callData.AdressatenId, callData.DataSource, callData.CalledNumber, callData.Note));
		}

		public void StopRecording()
		{
			if (writer != null)
				writer.Close();
			writer = null;
		}

		private static string Date(DateTime date)
		{
			return date.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}
}
