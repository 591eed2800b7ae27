/*
 * Forwards recording calls to an object whose type is known only at run time. Each call looks up a
 * public method of the same name by reflection on first use and caches the MethodInfo. When there
 * is no object or no such method, the call does nothing and StartRecording returns false. The
 * target's StartRecording must return bool, because its result is cast here.
 */
using System.Reflection;

namespace Datev.Cti.CTI_Script.Writer.Interface
{
	public class ScriptWriter
	{
		private object scriptObject = null;
		private MethodInfo startRecording = null;
		private MethodInfo recordStep = null;
		private MethodInfo stopRecording = null;

		internal ScriptWriter(object scriptObject)
		{
			this.scriptObject = scriptObject;
		}

		public bool StartRecording(string scriptPath)
		{
			if (this.scriptObject == null)
				return false;

			if (this.startRecording == null)
			{
				this.startRecording = this.scriptObject.GetType().GetMethod("StartRecording");
			}
			if (this.startRecording == null)
				return false;

			return (bool)this.startRecording.Invoke(this.scriptObject, new object[] { scriptPath });
		}

		public void RecordStep(CtiMethodes methode, Cti.Buddylib.IDatevCtiData callData)
		{
			if (this.scriptObject == null)
				return;

			if (this.recordStep == null)
			{
				this.recordStep = this.scriptObject.GetType().GetMethod("RecordStep");
			}
			if (this.recordStep == null)
				return;

			this.recordStep.Invoke(this.scriptObject, new object[] { methode, callData });
		}

		public void StopRecording()
		{
			if (this.scriptObject == null)
				return;

			if (this.stopRecording == null)
			{
				this.stopRecording = this.scriptObject.GetType().GetMethod("StopRecording");
			}
			if (this.stopRecording == null)
				return;

			this.stopRecording.Invoke(this.scriptObject, null);
		}
	}
}
