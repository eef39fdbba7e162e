/*
 * Carries one incoming query or retrieve request to the handler and lets it answer over the
 * requesting association. The constructor fixes the query root and level and copies the
 * association and retrieve type into settable properties. Four public counters are backed by
 * internal fields, so library code can update the same counts the handler sees. The handler
 * replies through the SendResponse overloads or SendPending, each of which forwards to the request
 * association together with the incoming message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using WelroVo.Enums;

namespace WelroVo.EventArguments
{
	public class QueryReceivedArgs : OperationBaseArgs
	{
		/// <summary>
		/// These counters have no range checks; NumberRemaining, NumberFailed, NumberWarning and
		/// NumberCompleted read and write them directly.
		/// </summary>
		internal int CompletedCount;
		internal int FailedCount;
		internal int RemainingCount;
		internal int WarningCount;

		private bool modificationsDone;
		private RetrieveType retrieveType;
		private DicomAssociation instanceAssociation;
		private readonly QueryRoot root;
		private readonly QueryLevel level;

		internal QueryReceivedArgs(DicomAssociation association, QueryRoot queryRoot, QueryLevel queryLevel, DicomOperation operation, RetrieveType retrieve, DicomCommand command, int contextId) : base(association, operation, command, contextId)
		{
			InstanceAssociation = association;
			root = queryRoot;
			level = queryLevel;
			RetrieveType = retrieve;
		}

		public bool ModificationsDone
		{
			get { return modificationsDone; }
			set { modificationsDone = value; }
		}

		/// <summary>
		/// Reads the move destination from the incoming request data set, so it only carries a
		/// value for requests that include that attribute.
		/// </summary>
		public string Destination
		{
			get { return Incoming.DataSet.GetAttribute(Keyword.MoveDestination).String; }
		}

		public RetrieveType RetrieveType
		{
			get { return retrieveType; }
			set { retrieveType = value; }
		}

		public DicomAssociation InstanceAssociation
		{
			get { return instanceAssociation; }
			set { instanceAssociation = value; }
		}

		public QueryRoot Root
		{
			get { return root; }
		}

		public QueryLevel Level
		{
			get { return level; }
		}

		/// <summary>
		/// Returns the same object as ResultDataSet, so changes made through either name affect the
		/// other.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("This attribute has been replaced by ResultDataSet, as future uses include also successes")]
		public DicomDataSet Failures
		{
			get { return ResultDataSet; }
		}

		public int NumberRemaining
		{
			get { return RemainingCount; }
			set { RemainingCount = value; }
		}

		public int NumberFailed
		{
			get { return FailedCount; }
			set { FailedCount = value; }
		}

		public int NumberWarning
		{
			get { return WarningCount; }
			set { WarningCount = value; }
		}

		public int NumberCompleted
		{
			get { return CompletedCount; }
			set { CompletedCount = value; }
		}

		public void SendResponse(IEnumerable<DicomDataSet> Data, int Status)
		{
			RequestAssociation.SendResponses(Incoming, Data, Status);
		}

		public void SendResponse(DicomDataSet Data, int Status)
		{
			RequestAssociation.SendSingleResponse(Incoming, Data, Status);
		}

		/// <summary>
		/// Sends status 0xFF00 with no data set and a null fourth argument, so the requester gets a
		/// pending response and the request stays open.
		/// </summary>
		public void SendPending()
		{
			RequestAssociation.SendResponseMessage(0xFF00, Incoming, null, null);
		}

		/// <summary>
		/// Appends one entry to the failed instance list, using a backslash between values, so a
		/// list holding "A" becomes "A\B" after adding B. Validation is turned off while the string
		/// is replaced and the earlier setting is restored afterwards.
		/// </summary>
		internal void AddFailedInstance(AeTitle failedInstance)
		{
			DicomAttribute TempAt = ResultDataSet.GetAttribute(Keyword.FailedSOPInstanceUIDList);
			ValidationTypes validationTypes = ResultDataSet.ValidationTypes;
			ResultDataSet.ValidationTypes = ValidationTypes.None;
			if (TempAt.ExistsWithValue)
				ResultDataSet.AddString(Keyword.FailedSOPInstanceUIDList, TempAt.String + "\\" + AeTitle.c(failedInstance));
			else
				ResultDataSet.AddString(Keyword.FailedSOPInstanceUIDList, AeTitle.c(failedInstance));
			ResultDataSet.ValidationTypes = validationTypes;
		}
	}
}
