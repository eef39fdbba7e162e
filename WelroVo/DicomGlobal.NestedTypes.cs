/*
 * Reads DICOM item headers from a stream, and supplies a scheduler that runs tasks on the calling
 * thread plus a singleton whose calls query LicenseManager and discard the results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
namespace WelroVo
{
	public static partial class DicomGlobal
	{
		private static Tuple<bool, uint> ReadItemHeader(Stream stream)
		{
			ushort group = DicomReader.ReadUInt16(stream);
			ushort element = DicomReader.ReadUInt16(stream);
			// 65534,57344 is tag (FFFE,E000), an item; 57565 is (FFFE,E0DD), the sequence
			// delimiter.
			bool isItem = group == 65534 && element == 57344;
			bool isSequenceEnd = group == 65534 && element == 57565;
			if (!isItem && !isSequenceEnd)
			{
				throw new DicomException(999, $"Invalid attribute: ({group:X4},{element:X4})");
			}
			// The length is read only after the tag is accepted; the tuple's flag is true for an
			// item and false for the delimiter.
			uint length = DicomReader.ReadUInt32(stream);
			return new Tuple<bool, uint>(isItem, length);
		}

		internal class InlineTaskScheduler : TaskScheduler
		{
			protected override IEnumerable<Task> GetScheduledTasks()
			{
				return Enumerable.Empty<Task>();
			}

			/// <summary>
			/// Queued tasks run at once on the queuing thread, so GetScheduledTasks has nothing
			/// pending to report.
			/// </summary>
			protected override void QueueTask(Task task)
			{
				TryExecuteTask(task);
			}

			protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
			{
				TryExecuteTask(task);
				return true;
			}
		}

		[Serializable]
		private sealed class LifecycleHooks
		{
			public static readonly LifecycleHooks Instance;

			static LifecycleHooks()
			{
				Instance = new LifecycleHooks();
			}

			internal void Initialize()
			{
				LicenseManager.GetMachineIdList();
			}

			internal void Shutdown()
			{
				LicenseManager.GetPrimaryMachineId();
			}
		}

		internal delegate void ChangeUidState(int state);
	}
}
