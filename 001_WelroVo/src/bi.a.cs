/*
 * Fragment holds one fragment's bytes as a cache item whose size is its byte count.
 */
using System;

internal abstract partial class EncapsulatedFrames {

	internal class Fragment : CacheItem {
		byte[] data ;
		public Fragment(byte[] data) {
			this.Data = data ;
		}

		public byte[] Data {
			get {return data ;}
			set {data = value ;}
		}
		public override int GetSize()
		{
			if (Data == null) return 0 ;
			return Data.Length;
		}


		/// <summary>
		/// The copy gets its own byte array, so changes to one do not show in the other.
		/// </summary>
		public Fragment DeepCopy() {
			Fragment pd = MemberwiseClone() as Fragment ;
			pd.Data = DicomUtilities.AllocateBytes(Data.Length) ;
			Array.Copy(Data, pd.Data, Data.Length) ;
			return pd ;
		}
	}
}
