/*
 * Records where an item sits as an attribute, that attribute's dataset and an index, and provides
 * an association collection that can carry one caller-defined tag object.
 */
namespace WelroVo
{
 using global::System;
 using global::System.Collections.ObjectModel;
 using global::System.Collections;
 using global::System.Collections.Generic;
 
 public class ItemLocation
 {
  private DicomDataSet dataSet;
  private int index;
  private DicomAttribute attribute;
  /// <summary>
  /// DataSet is read from the attribute once here and stored, so later changes to the attribute's
  /// dataset are not reflected; a null attribute throws.
  /// </summary>
  internal ItemLocation(DicomAttribute attribute, int index) {
   this.Attribute = attribute;
   this.DataSet = attribute.DataSet;
   this.Index = index;
  }
  
  public DicomDataSet DataSet {
   get {
    return this.dataSet;
   }
   internal set {
    this.dataSet = value;
   }
  }
  
  public int Index {
   get {
    return this.index;
   }
   internal set {
    this.index = value;
   }
  }
  
  public DicomAttribute Attribute {
   get {
    return this.attribute;
   }
   internal set {
    this.attribute = value;
   }
  }
  
  /// <summary>
  /// MemberwiseClone makes a shallow copy, so the copy shares the attribute and dataset objects.
  /// </summary>
  internal ItemLocation CreateCopy() {
   return MemberwiseClone() as ItemLocation;
  }
  
 }
 
 
 public class DicomAssociationCollection
             :
             Collection<DicomAssociation>
 {
  private object tag;
  
  public object Tag {
   get {
    return this.tag;
   }
   set {
    this.tag = value;
   }
  }
  public DicomAssociationCollection() {
   
  }
  
 }
 
 
}
