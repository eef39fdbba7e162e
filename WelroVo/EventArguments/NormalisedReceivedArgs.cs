/*
 * Adds nothing to OperationBaseArgs; its constructor only reorders arguments, taking Status before
 * Operation and Incoming.
 */
using System;

namespace WelroVo.EventArguments
{
   public class NormalisedReceivedArgs : OperationBaseArgs
   {
      internal NormalisedReceivedArgs(DicomAssociation Association, Int32 Status, Enums.DicomOperation Operation, DicomCommand Incoming)
         : base(Association, Operation, Incoming, Status)
      {
      }
   }
}
