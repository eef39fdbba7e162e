using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using WelroVo.DicomCodecs;
using WelroVo.Internal;


/// <summary>
/// The indexer returns a collection of JsonHelper, not of T.
/// </summary>
internal interface IIndexedCollection<T> : IEnumerable<T> where T : JsonHelper
{
    IIndexedCollection<JsonHelper> this[object key] { get; }
}
