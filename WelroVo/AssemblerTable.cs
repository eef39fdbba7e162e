/*
 * Keeps one fragment assembler per stream number, and EnsureAssembler adds one only when that
 * stream has none yet.
 */
using System.Collections.Generic;

internal class AssemblerTable
{
	public Dictionary<int, FragmentAssembler> Assemblers = new Dictionary<int, FragmentAssembler>();

	public void EnsureAssembler(int stream) {
		if(!this.Assemblers.ContainsKey(stream))
		{
			this.Assemblers[stream] = new FragmentAssembler();
		}
	}
}
