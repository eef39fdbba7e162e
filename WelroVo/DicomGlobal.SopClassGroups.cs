namespace WelroVo;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using WelroVo.Enums;
using WelroVo.EventArguments;

/// <summary>Provides static shared methods.</summary>
/// <include file="Documents/Documentation.xml" path="Documentation/Class[@name='DicomGlobal']/*"/>
public static partial class DicomGlobal
{
    #region Public methods

    /// <summary>
    /// Gets the List of TransferSyntax UIDs accepted by SOPClassGroup.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='AcceptedTransferSyntaxes']/*"/>
    public static List<string> AcceptedTransferSyntaxes(SOPClassGroups Group)
    {
        // The returned list is the stored one, so changes made through it alter what is accepted
        // for the group.
        EnsureGroupEntry(acceptedSyntaxGroups, Group);
        return acceptedSyntaxGroups[Group];
    }

    /// <summary>
    /// Finds what SOPClassGroups the UID belongs to.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='FindGroups']/*"/>
    public static List<SOPClassGroups> FindGroups(string UID)
    {
        var groups = new List<SOPClassGroups>();
        foreach (var item in sopClassGroups)
        {
            if (item.Value.Contains(UID))
            {
                // A key can be a combination of flags, so every non-zero flag it carries counts as
                // a group of the UID.
                foreach (SOPClassGroups value in Enum.GetValues(typeof(SOPClassGroups)))
                {
                    // Zero is skipped because HasFlag(0) is true for every key and would add it to
                    // each result.
                    if (value == 0)
                    {
                        continue;
                    }

                    if (item.Key.HasFlag(value))
                    {
                        groups.Add(value);
                    }
                }
            }
        }

        // A UID found in no group is treated as belonging to Services, so the result is never
        // empty.
        if (groups.Count == 0)
        {
            groups.Add(SOPClassGroups.Services);
        }

        // The same flag can come from several overlapping keys that all list the UID, hence the
        // Distinct.
        return groups.Distinct().ToList();
    }

    /// <summary>
    /// Adds the SOPClassUID to SOPClassGroup.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='AddToSOPClassGroup']/*"/>
    public static void AddToSOPClassGroup(SOPClassGroups Group, DicomUIDs.UID SOPClass)
    {
        EnsureGroupEntry(sopClassGroups, Group);
        // Unlike the transfer syntax adders, this does not check for an existing entry, so adding
        // twice stores the UID twice.
        sopClassGroups[Group].Add((string)SOPClass);
    }

    /// <summary>
    /// Removes the SOPClassUID from SOPClassGroup.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='RemoveFromSOPClassGroup']/*"/>
    public static void RemoveFromSOPClassGroup(SOPClassGroups Group, DicomUIDs.UID SOPClass)
    {
        EnsureGroupEntry(sopClassGroups, Group);
        // List.Remove drops only the first match, so a UID added twice stays in the group once.
        sopClassGroups[Group].Remove(SOPClass.Value);
    }

    /// <summary>
    /// Clears the SOPClassGroup from all SOPClassUIDs.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='ClearSOPClassGroup']/*"/>
    public static void ClearSOPClassGroup(SOPClassGroups Group)
    {
        EnsureGroupEntry(sopClassGroups, Group);
        // The group entry itself remains; only its UIDs are removed.
        sopClassGroups[Group].Clear();
    }

    /// <summary>
    /// Adds the TransferSyntax to AcceptedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='AddToAcceptedTransferSyntaxes']/*"/>
    public static void AddToAcceptedTransferSyntaxes(SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
    {
        EnsureGroupEntry(acceptedSyntaxGroups, Group);
        // The check keeps each syntax once per group, so a single Remove takes it out fully.
        if (!acceptedSyntaxGroups[Group].Contains(TransferSyntax.Value))
        {
            acceptedSyntaxGroups[Group].Add(TransferSyntax.Value);
        }
    }

    /// <summary>
    /// Removes the TransferSyntax from AcceptedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='RemoveFromAcceptedTransferSyntaxes']/*"/>
    public static void RemoveFromAcceptedTransferSyntaxes(SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
    {
        EnsureGroupEntry(acceptedSyntaxGroups, Group);
        acceptedSyntaxGroups[Group].Remove(TransferSyntax.Value);
    }

    /// <summary>
    /// Clears AcceptedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='ClearAcceptedTransferSyntaxes']/*"/>
    public static void ClearAcceptedTransferSyntaxes(SOPClassGroups Group)
    {
        EnsureGroupEntry(acceptedSyntaxGroups, Group);
        acceptedSyntaxGroups[Group].Clear();
    }

    /// <summary>
    /// Adds the TransferSyntax to OfferedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='AddToOfferedTransferSyntaxes']/*"/>
    public static void AddToOfferedTransferSyntaxes(SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
    {
        EnsureGroupEntry(offeredSyntaxGroups, Group);
        // Same duplicate rule as the accepted table, kept separately per group.
        if (!offeredSyntaxGroups[Group].Contains(TransferSyntax.Value))
        {
            offeredSyntaxGroups[Group].Add(TransferSyntax.Value);
        }
    }

    /// <summary>
    /// Removes the TransferSyntax from OfferedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='RemoveFromOfferedTransferSyntaxes']/*"/>
    public static void RemoveFromOfferedTransferSyntaxes(SOPClassGroups Group, DicomUIDs.UID TransferSyntax)
    {
        EnsureGroupEntry(offeredSyntaxGroups, Group);
        offeredSyntaxGroups[Group].Remove(TransferSyntax.Value);
    }

    /// <summary>
    /// Clears OfferedTransferSyntaxes.
    /// </summary>
    /// <include file="Documents/Documentation.xml" path="Documentation/Method[@name='ClearOfferedTransferSyntaxes']/*"/>
    public static void ClearOfferedTransferSyntaxes(SOPClassGroups Group)
    {
        EnsureGroupEntry(offeredSyntaxGroups, Group);
        offeredSyntaxGroups[Group].Clear();
    }

    #endregion

    #region Internal Methods

    /// <summary>
    /// Merges into each combined SOP class group the transfer syntaxes of the single image groups it contains.
    /// </summary>
    private static void MergeGroupTransferSyntaxes()
    {
        // Only the four single-depth groups are sources; a combined key such as Images8Bit |
        // Images16Bit inherits the syntaxes of each depth flag it carries.
        SOPClassGroups[] imageGroups = { SOPClassGroups.Images1Bit, SOPClassGroups.Images8Bit, SOPClassGroups.Images16Bit, SOPClassGroups.Images32Bit };
        foreach (var item in sopClassGroups.Keys)
        {
            foreach (var imageGroup in imageGroups)
            {
                // A single-depth key is skipped against itself, and keys without this depth flag
                // gain nothing from it.
                if (!item.HasFlag(imageGroup) || item == imageGroup)
                {
                    continue;
                }

                // Both tables get an entry before the union, so a combined key that was never
                // configured starts empty rather than failing on lookup.
                EnsureGroupEntry(acceptedSyntaxGroups, item);
                EnsureGroupEntry(offeredSyntaxGroups, item);
                // Union keeps the key's own syntaxes first and drops duplicates, so running the
                // merge again leaves the lists unchanged.
                acceptedSyntaxGroups[item] = acceptedSyntaxGroups[item].Union(acceptedSyntaxGroups[imageGroup]).ToList();
                offeredSyntaxGroups[item]
                    = offeredSyntaxGroups[item].Union(offeredSyntaxGroups[imageGroup]).ToList();
            }
        }
    }

    #endregion
}
