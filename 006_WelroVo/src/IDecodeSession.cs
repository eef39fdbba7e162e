using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using WelroVo.DicomCodecs;
using WelroVo.Internal;


/// <summary>
/// A decode session is also an IDecompressor, so it must implement the whole decompressor contract
/// as well.
/// </summary>
internal interface IDecodeSession : IDecompressor, ICodecBase
{
    object Owner { get; }
    object Settings { get; }
    bool CanDecompress(PixelRequest request);
    bool CanCompress(PixelRequest request);
    /// <summary>
    /// The meaning of the two bool flags is not stated here; check the implementations before
    /// changing callers.
    /// </summary>
    void Configure(bool first, bool second);
    void SetFlags(bool first, bool second);
    bool IsReady(PixelRequest request);
    void SetSyntax(string transferSyntax);
    void Release(PixelRequest request);
    bool Process(FrameSourceBase source);
    int FrameCount();
}
