internal static partial class DicomHelpers
{
    /// <summary>
    /// Masks each sample, optionally skips padding and returns the smallest and largest result.
    /// With halfOfMask, values above half the mask are read as negative numbers within the mask's
    /// bit width. On an empty array, or when every value is padding, min stays 65535 and max stays
    /// 0.
    /// </summary>
    public static void FindMaskedRange(ushort[] values, out int min, out int max, bool skipPadding, ushort paddingValue, ushort mask, bool halfOfMask)
    {
        min = 65535;
        max = 0;
        // For mask 4095 the half is 2047, so masked values 2048 to 4095 are read as negative: 2048
        // becomes -2048 and 4095 becomes -1.
        ushort half = (ushort)(mask / 2);
        if (!halfOfMask)
        {
            // Without halfOfMask no value is treated as negative, whatever the mask.
            half = ushort.MaxValue;
        }

        if (skipPadding)
        {
            for (int i = 0; i < values.Length; i++)
            {
                int value = values[i] & mask;
                // Padding is compared against the masked value before the sign mapping, so
                // paddingValue must be given in its masked, unsigned form: for mask 4095, padding
                // 4095 is skipped, but -1 never matches.
                if (value == paddingValue)
                {
                    continue;
                }

                if (value > half)
                {
                    // Subtracting mask + 1 maps the value into the negative range; for mask
                    // 4095, value 4095 gives -1.
                    value = value - mask - 1;
                }

                if (value < min)
                {
                    min = value;
                }

                if (value > max)
                {
                    max = value;
                }
            }
        }
        else
        {
            // This loop is the same as the one above, without the padding check, so every sample
            // counts toward min and max.
            for (int i = 0; i < values.Length; i++)
            {
                int value = values[i] & mask;
                if (value > half)
                {
                    value = value - mask - 1;
                }

                if (value < min)
                {
                    min = value;
                }

                if (value > max)
                {
                    max = value;
                }
            }
        }
    }

    /// <summary>
    /// Maps a query root and DICOM operation to the matching query/retrieve SOP class UID. The
    /// withoutBulkData flag only matters for composite-instance C-GET. Worklist and procedure-step
    /// roots resolve only for C-FIND.
    /// </summary>
    internal static UidString GetSopClassUid(WelroVo.Enums.QueryRoot root, WelroVo.Enums.DicomOperation operation, bool withoutBulkData)
    {
        UidString result = UidString.FromString("");

        if (root == WelroVo.Enums.QueryRoot.Patient)
        {
            if (operation == WelroVo.Enums.DicomOperation.C_GET)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientRootQR_GET);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_FIND)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientRootQR_FIND);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientRootQR_MOVE);
            }
        }
        else if (root == WelroVo.Enums.QueryRoot.Study)
        {
            if (operation == WelroVo.Enums.DicomOperation.C_GET)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.StudyRootQR_GET);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_FIND)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.StudyRootQR_FIND);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.StudyRootQR_MOVE);
            }
        }
        else if (root == WelroVo.Enums.QueryRoot.PatientStudyOnly)
        {
            if (operation == WelroVo.Enums.DicomOperation.C_GET)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientStudyOnlyQR_GET);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_FIND)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientStudyOnlyQR_FIND);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.PatientStudyOnlyQR_MOVE);
            }
        }
        else if (root == WelroVo.Enums.QueryRoot.CompositeInstance)
        {
            if (operation == WelroVo.Enums.DicomOperation.C_GET)
            {
                if (!withoutBulkData)
                {
                    result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_GET);
                }
                else
                {
                    result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET);
                }
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_FIND)
            {
                // Composite-instance roots have no C-FIND class here, so this case throws its own
                // error code instead of falling through to the generic one below.
                throw new WelroVo.DicomException(555);
            }
            else if (operation == WelroVo.Enums.DicomOperation.C_MOVE)
            {
                result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE);
            }
        }
        else if (root == WelroVo.Enums.QueryRoot.ModalityWorklist && operation == WelroVo.Enums.DicomOperation.C_FIND)
        {
            result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.ModalityWorklistQRFIND);
        }
        else if (root == WelroVo.Enums.QueryRoot.GeneralPurposeWorklist && operation == WelroVo.Enums.DicomOperation.C_FIND)
        {
            result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.GeneralPurposeWorklistQRFIND);
        }
        else if (root == WelroVo.Enums.QueryRoot.UnifiedProcedureStep && operation == WelroVo.Enums.DicomOperation.C_FIND)
        {
            result = UidString.FromString(WelroVo.DicomUIDs.SOPClasses.UnifiedProcedureStepPull);
        }

        // An empty result means no branch matched the pair, for example a modality worklist root
        // with C-MOVE. It is reported with code 8 and the root's name.
        if (UidString.MatchesString(result, ""))
        {
            throw new WelroVo.DicomException(null, 8, root.ToString());
        }

        return result;
    }

    /// <summary>
    /// Validity means ValidateDataSet accepted the UID text without throwing. Any exception it
    /// raises, whatever its type, is turned into false.
    /// </summary>
    public static bool TryValidateUid(UidString uid)
    {
        bool valid;
        try
        {
            ValidateDataSet(UidString.ToStringValue(uid));
            valid = true;
        }
        catch
        {
            valid = false;
        }

        return valid;
    }

    /// <summary>
    /// The VR is stored as two ASCII bytes, the first character in the low byte and the second in
    /// the high byte. Each byte must fall in 65 to 90, the uppercase letters A to Z, so a code
    /// containing a lowercase letter, digit or zero byte is rejected.
    /// </summary>
    public static bool IsValidVrCode(WelroVo.CVRType vr)
    {
        ushort code = (ushort)vr;
        byte first = (byte)(code & 255);
        byte second = (byte)(code >> 8);
        if (first < 65 || first > 90)
        {
            return false;
        }

        if (second < 65)
        {
            return false;
        }

        return second <= 90;
    }

    /// <summary>
    /// Drops one trailing character at a time until the remaining prefix validates. If no prefix
    /// validates, it returns the empty string.
    /// </summary>
    public static string NormalizeUid(string value)
    {
        // The empty check stops the loop once nothing is left to trim. Every pass runs the full
        // validation again, so the work grows with the number of characters removed.
        while (!TryValidateUid(UidString.FromString(value)) && value != "")
        {
            value = value.Substring(0, value.Length - 1);
        }

        return value;
    }
}
