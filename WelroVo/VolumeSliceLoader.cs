/*
 * Keeps a list of camera slices in step with the stages of an abstract raycast processor, and
 * sizes one reset event per worker alongside the processor's own events.
 */
using System.Collections.Generic;

abstract class VolumeSliceLoader : VolumeSlicer
{
    protected bool HasSlices;
    internal float Scale;
    protected System.Threading.ManualResetEvent[] Signals;
    protected List<CameraBase> slices = new List<CameraBase>();
    internal int WorkerCount = 1;

    protected VolumeSliceLoader(WelroVo.DicomVolume volume) : base(volume)
    {
    }

	internal abstract VolumeRaycaster.RaycastBase Processor { get; }

	/// <summary>
	/// Returns the count after adding, so the first slice gives 1.
	/// </summary>
	public int AddSlice(CameraBase slice)
	{
		slices.Add(slice);
		Processor.AddStage(slice);
		HasSlices = true;
		return slices.Count;
	}

	public void Release()
	{
		while (slices.Count > 0)
		{
			slices.RemoveAt(slices.Count - 1);
		}
		Processor.ClearStages();
		// The loop empties the list, so this always sets false.
		HasSlices = slices.Count > 0;
	}

	public void SetWorkerCount(int count)
	{
		WorkerCount = count;
		Signals = new System.Threading.ManualResetEvent[WorkerCount];
		Processor.AllocateEvents(count);
	}
}
