/*
 * Reads a PGX image into a monochrome data set, taking width, height, bit depth and signedness
 * from a space- or tab-separated ASCII header line. It validates these, records the image
 * attributes, then optionally reads the raw samples and byte-reverses each one.
 */
using System;
using System.Text;

using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;

class PgxImporter : IImporter
{
	public object LockObject() => this;

	public bool Import(ImportArguments args)
	{
		var sb=new StringBuilder();
		int b;
		// Reading one byte at a time stops just after the newline, so the stream is left at the
		// first pixel byte.
		while((b=args.SourceStream.ReadByte())!=10 && b!=-1)
			sb.Append(Encoding.ASCII.GetString(new byte[] { (byte)b }));

		string[] bits=sb.ToString().Split(new char[] { ' ', '\t'} );
		int j=0;
		if(bits[j++]!="PG") throw new DicomException(522);
		bool signed;
		if(bits[j++]!="ML") throw new DicomException(523); 
		signed=false;
		// An empty token, from two adjacent separators, is skipped like a plus sign.
		if(bits[j]=="+" || bits[j]=="")
			j++;
		if(bits[j]=="-")
		{
			signed=true;
			j++;
		}

		int bpp=int.Parse(bits[j++]);
		int width, height;
		if(bpp<0)
		{
			bpp=-bpp;
			signed=true;
		}

		width=int.Parse(bits[j++]);
		height=int.Parse(bits[j++]);

		if(bpp<1 || bpp>32) throw new DicomException(522);
		if(width<0 || width>ushort.MaxValue || height<0 || height>ushort.MaxValue) throw new DicomException(522);
		// 65535×65535 at 16 bits needs about 8.6 billion bytes, so it is rejected.
		if((long)width*height*((bpp+7)/8)>int.MaxValue-1) throw new DicomException(522);

		args.DataSet.Add(Keyword.SamplesPerPixel, 1);
		args.DataSet.Add(Keyword.PhotometricInterpretation,"MONOCHROME2");
		args.DataSet.Add(Keyword.Rows, height);
		args.DataSet.Add(Keyword.Columns, width);
		int bytespp=(bpp+7)/8;
		args.DataSet.Add(Keyword.BitsAllocated, bytespp*8);
		args.DataSet.Add(Keyword.BitsStored, bpp);
		args.DataSet.Add(Keyword.HighBit, bpp-1);
		args.DataSet.Add(Keyword.PixelRepresentation, signed ? 1 : 0);
		args.DataSet.Add(Keyword.WindowWidth, (1<<bpp)-1 );
		// Shift binds looser than subtraction, so 12 bits gives 1<<11 = 2048.
		args.DataSet.Add(Keyword.WindowCenter, signed ? 0 : (1<<bpp-1) );

		if(args.ImportPixelData)
		{
			var npixels=width*height;
			// Length rounds up to even: 3 one-byte pixels give 4.
			var buf=DicomUtilities.CreateByteArray(npixels*bytespp+1&~1);
			int total=npixels*bytespp, done=0, n;
			while(done<total && (n=args.SourceStream.Read(buf, done, total-done))>0)
				done+=n;
			if(done<total) throw new DicomException(522);
            switch(bytespp) {
			case 2:
				for(int k=0; k<npixels; k++)
				{
					var tmp=buf[k*2]; buf[k*2]=buf[k*2+1]; buf[k*2+1]=tmp;
				}
				break;
			case 3:
			case 4:
				for(int k=0; k<npixels; k++)
					Array.Reverse(buf, k*bytespp, bytespp);
				break;
			}
			args.DataSet.Add(Keyword.PixelData, buf);
		}
		return true;
	}
}
