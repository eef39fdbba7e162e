using System;
using System.IO;

using WelroVo;
using WelroVo.DicomCodecs;
using WelroVo.Enums;

class TgaCodec : IImporter
{
	public ushort ReadUInt16(Stream stream)
	{
		// TGA header fields are little-endian, so low byte comes first.
		return (ushort)(stream.ReadByte()+stream.ReadByte()*256);
	}

	public object LockObject() => this;

	public bool Import(ImportArguments args)
	{
		Stream fs=args.SourceStream;
		byte idlength=(byte)fs.ReadByte();
		byte colourmaptype=(byte)fs.ReadByte();

		if(colourmaptype>0)
			throw new Exception("Colour maps not suported");

		byte imagetype=(byte)fs.ReadByte(); // image type
		fs.Position+=5; // colour map specification
		ReadUInt16(fs); // x origin
		ReadUInt16(fs); // y origin
		ushort width=ReadUInt16(fs); 
		ushort height=ReadUInt16(fs);
		byte pixeldepth=(byte)fs.ReadByte();
		byte descriptor=(byte)fs.ReadByte(); // image descriptor
		bool topdown=(descriptor&0x20)!=0;
		// Skips the image ID field so that reading continues at the pixel data.
		fs.Position+=idlength;
		if(pixeldepth!=32)
			throw new Exception("Only 32 bit TGA supported");

		// at this point fs.Position is pointing to the image data
		DicomDataSet dataset=args.DataSet;
		dataset.Add(Keyword.Columns, width);
		dataset.Add(Keyword.Rows, height);
		dataset.Add(Keyword.PhotometricInterpretation,"RGB");
		dataset.Add(Keyword.BitsAllocated,8);
		dataset.Add(Keyword.BitsStored,8);
		dataset.Add(Keyword.HighBit,7);
		dataset.Add(Keyword.SamplesPerPixel,3);
		dataset.Add(Keyword.PlanarConfiguration,0);

		byte[] im=new byte[width*height*3];
		byte b=0,g=0,r=0;
		int run=0;
		bool repeat=false;
		for(int h=0; h<height; h++)
		{
			for(int w=0; w<width; w++)
			{
				// Rows are stored bottom-up unless the descriptor marks a top-left origin; when
				// bottom-up, file row h goes to image row height-h-1; for height 4, file row 0
				// becomes image row 3.
				int i=(w+(topdown?h:height-h-1)*width)*3;
				bool fresh=true;
				if(imagetype==10)
				{
					if(run==0)
					{
						int p=fs.ReadByte();
						repeat=(p&0x80)!=0;
						run=(p&0x7f)+1;
					}
					else
						fresh=!repeat;
					run--;
				}
				if(fresh)
				{
					b=(byte)fs.ReadByte();
					g=(byte)fs.ReadByte();
					r=(byte)fs.ReadByte();
					// Discards the fourth (alpha) byte of each 32-bit pixel.
					fs.ReadByte();
				}
				im[i+2]=b; // BGR2RGB
				im[i+1]=g;
				im[i+0]=r;
			}
		}
		dataset.Add(Keyword.PixelData,im);
		return true;
	}
}
