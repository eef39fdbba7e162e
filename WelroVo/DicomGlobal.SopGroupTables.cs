using System.Collections.Generic;
using System.Reflection;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using static WelroVo.DicomUIDs.TransferSyntaxes;

namespace WelroVo;

public static partial class DicomGlobal
{
    /// <summary>
    /// Puts each SOPClasses field into the group that its UID Type value names. The two listed
    /// classes are moved to ImplicitVrOnly instead. After that, each group gets its default
    /// offered and accepted transfer syntaxes. The lists use Add directly, so calling this
    /// again would add duplicates.
    /// </summary>
    private static void LoadSopGroups() {

        // These two UIDs go to ImplicitVrOnly whatever their Type value says. The match is an
        // exact string comparison against uid.Value.
        var implicitOnly =
           new List<string> {
                    "1.2.840.10008.5.1.4.1.1.481.2",
                    "1.2.840.10008.5.1.4.1.1.481.3"
                };

        // Every public static field of SOPClasses must hold a UID. For any other field the as-cast
        // gives null, and reading uid.Type then throws.
        var fields = typeof(SOPClasses).GetFields(
            BindingFlags.Public | BindingFlags.Static);

        for (int i = 0;
             i < fields.Length;
             ++i) {
            var uid = fields[i].GetValue(null) as UID;
            // The cast relies on the UID Type values lining up with SOPClassGroups members.
            var g = (SOPClassGroups)uid.Type;
            // The override runs after the cast, so the listed classes end up in ImplicitVrOnly
            // even when their Type names another group.
            if (implicitOnly.Contains(uid.Value)) {
                g = SOPClassGroups.ImplicitVrOnly;
            }
            AddToSOPClassGroup(g, uid);
        }

        // Each group's lists get entries in the order of the Add calls below, with explicit VR
        // little endian ahead of implicit.
        SOPClassGroups g2 = SOPClassGroups.Services;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);

        g2 = SOPClassGroups.NonImageObjects;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);

        g2 = SOPClassGroups.Images32Bit;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            RLELossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            RLELossless.Value);

        // Images16Bit accepts JPEG extended and both JPEG 2000 syntaxes but never offers them. A
        // peer may send them to this group, but they are never proposed for it.
        g2 = SOPClassGroups.Images16Bit;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            JPEGLossless.Value);
        OfferedTransferSyntaxes(g2).Add(
            JPEGLosslessFirstOrder.Value);
        OfferedTransferSyntaxes(g2).Add(
            RLELossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGLossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGLosslessFirstOrder.Value);
        AcceptedTransferSyntaxes(g2).Add(
            RLELossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGExtended.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEG2000Lossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEG2000Lossy.Value);

        // Images8Bit accepts everything Images16Bit accepts, plus JPEG baseline.
        g2 = SOPClassGroups.Images8Bit;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            JPEGLossless.Value);
        OfferedTransferSyntaxes(g2).Add(
            JPEGLosslessFirstOrder.Value);
        OfferedTransferSyntaxes(g2).Add(
            RLELossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGLossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGLosslessFirstOrder.Value);
        AcceptedTransferSyntaxes(g2).Add(
            RLELossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGExtended.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEGBaseline.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEG2000Lossless.Value);
        AcceptedTransferSyntaxes(g2).Add(
            JPEG2000Lossy.Value);

        // 1-bit images get no compressed syntax, only the two little endian ones.
        g2 = SOPClassGroups.Images1Bit;
        OfferedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ExplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);

        // This group offers and accepts only implicit VR little endian, which matches the two
        // classes forced into it above.
        g2 = SOPClassGroups.ImplicitVrOnly;
        OfferedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
        AcceptedTransferSyntaxes(g2).Add(
            ImplicitVRLittleEndian.Value);
    }
}
