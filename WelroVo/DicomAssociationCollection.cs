using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace WelroVo
{
  public class DicomAssociationCollection : SortableCollection<DicomAssociation>
  {
    private object tag;

    public object Tag
    {
      get
      {
        return this.tag;
      }
      set
      {
        this.tag = value;
      }
    }

    public DicomAssociationCollection()
    {
    }

    public DicomAssociation AddNew()
    {
      DicomAssociation dicomAssociation = new DicomAssociation();
      this.Add(dicomAssociation);
      return dicomAssociation;
    }
  }

  [Serializable]
  public class SortableCollection<T> : Collection<T>
  {
    /// <summary>
    /// This is the same list the base Collection wraps. AsList therefore exposes the live contents,
    /// and edits made through it skip Collection's overridable insert and remove hooks.
    /// </summary>
    private readonly List<T> _list;

    public SortableCollection()
        : this(new List<T>())
    {
    }

    internal SortableCollection(List<T> list)
        : base(list)
    {
      this._list = list;
    }

    public List<T> AsList()
    {
      return this._list;
    }
  }
}
