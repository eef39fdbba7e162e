/*
 * Sorts DICOM keywords into named groups, one static list per group, covering patient,
 * clinical-trial subject, study, patient-study, clinical-trial study and general-series data. The
 * lists are public, mutable static fields built once when the type is first used, so every caller
 * shares the same instances and any Add or Remove changes what all later callers see. A lookup in
 * one of them is a linear scan over List<Keyword>. Sequence keywords sit next to plain value
 * keywords in the same lists.
 */
namespace WelroVo.Mint;

using WelroVo.Enums;
using System.Collections.Generic;

public static class MINTAttributes {
    /// <summary>
    /// 26 patient-level keywords; besides identity and demographic fields, the list also holds
    /// de-identification, veterinary (species, breed, responsible person) and institution keywords.
    /// </summary>
    public static List<Keyword> PatientAttributes = new() {
        Keyword.PatientName,
        Keyword.PatientID,
        Keyword.PatientBirthDate,
        Keyword.PatientSex,
        Keyword.ReferencedPatientSequence,
        Keyword.PatientBirthTime,
        Keyword.OtherPatientIDs,
        Keyword.OtherPatientIDsSequence,
        Keyword.OtherPatientNames,
        Keyword.EthnicGroup,
        Keyword.PatientComments,
        Keyword.PatientSpeciesDescription,
        Keyword.PatientSpeciesCodeSequence,
        Keyword.PatientBreedDescription,
        Keyword.PatientBreedCodeSequence,
        Keyword.BreedRegistrationSequence,
        Keyword.ResponsiblePerson,
        Keyword.ResponsiblePersonRole,
        Keyword.ResponsibleOrganization,
        Keyword.PatientIdentityRemoved,
        Keyword.DeidentificationMethod,
        Keyword.DeidentificationMethodCodeSequence,
        Keyword.InstitutionName,
        Keyword.InstitutionalDepartmentName,
        Keyword.IssuerOfPatientID,
        Keyword.IssuerOfPatientIDQualifiersSequence
    };

    /// <summary>
    /// Nine keywords identifying the trial sponsor, protocol, site and subject, including
    /// ethics-committee name and approval number.
    /// </summary>
    public static List<Keyword> ClinicalTrialSubjectAttributes = new() {
        Keyword.ClinicalTrialSponsorName,
        Keyword.ClinicalTrialProtocolID,
        Keyword.ClinicalTrialProtocolName,
        Keyword.ClinicalTrialSiteID,
        Keyword.ClinicalTrialSiteName,
        Keyword.ClinicalTrialSubjectID,
        Keyword.ClinicalTrialSubjectReadingID,
        Keyword.ClinicalTrialProtocolEthicsCommitteeName,
        Keyword.ClinicalTrialProtocolEthicsCommitteeApprovalNumber
    };

    /// <summary>
    /// 18 study-level keywords: identifiers, date and time, physicians with their identification
    /// sequences, accession data, procedure codes and ModalitiesInStudy.
    /// </summary>
    public static List<Keyword> GeneralStudyAttributes = new() {
        Keyword.StudyInstanceUID,
        Keyword.StudyDate,
        Keyword.StudyTime,
        Keyword.ReferringPhysicianName,
        Keyword.ReferringPhysicianIdentificationSequence,
        Keyword.StudyID,
        Keyword.AccessionNumber,
        Keyword.IssuerOfAccessionNumberSequence,
        Keyword.StudyDescription,
        Keyword.PhysiciansOfRecord,
        Keyword.PhysiciansOfRecordIdentificationSequence,
        Keyword.NameOfPhysiciansReadingStudy,
        Keyword.PhysiciansReadingStudyIdentificationSequence,
        Keyword.RequestingServiceCodeSequence,
        Keyword.ReferencedStudySequence,
        Keyword.ProcedureCodeSequence,
        Keyword.ReasonForPerformedProcedureCodeSequence,
        Keyword.ModalitiesInStudy
    };

    /// <summary>
    /// 13 keywords describing the patient at the time of the study, such as age, size, weight and
    /// admission or service-episode data; PatientSexNeutered is listed here, not in
    /// PatientAttributes.
    /// </summary>
    public static List<Keyword> PatientStudyAttributes = new() {
        Keyword.AdmittingDiagnosesDescription,
        Keyword.AdmittingDiagnosesCodeSequence,
        Keyword.PatientAge,
        Keyword.PatientSize,
        Keyword.PatientWeight,
        Keyword.Occupation,
        Keyword.AdditionalPatientHistory,
        Keyword.AdmissionID,
        Keyword.IssuerOfAdmissionIDSequence,
        Keyword.ServiceEpisodeID,
        Keyword.IssuerOfServiceEpisodeIDSequence,
        Keyword.ServiceEpisodeDescription,
        Keyword.PatientSexNeutered
    };

    /// <summary>
    /// Only three keywords: the trial time point ID and description, and the consent sequence.
    /// </summary>
    public static List<Keyword> ClinicalTrialStudyAttributes = new() {
        Keyword.ClinicalTrialTimePointID,
        Keyword.ClinicalTrialTimePointDescription,
        Keyword.ConsentForClinicalTrialUseSequence
    };

    /// <summary>
    /// 25 series-level keywords, including the performed-procedure-step fields and the smallest and
    /// largest pixel values in the series.
    /// </summary>
    public static List<Keyword> GeneralSeriesModuleAttributes = new() {
        Keyword.Modality,
        Keyword.SeriesInstanceUID,
        Keyword.SeriesNumber,
        Keyword.Laterality,
        Keyword.SeriesDate,
        Keyword.SeriesTime,
        Keyword.PerformingPhysicianName,
        Keyword.PerformingPhysicianIdentificationSequence,
        Keyword.ProtocolName,
        Keyword.SeriesDescription,
        Keyword.OperatorsName,
        Keyword.OperatorIdentificationSequence,
        Keyword.ReferencedPerformedProcedureStepSequence,
        Keyword.RelatedSeriesSequence,
        Keyword.BodyPartExamined,
        Keyword.PatientPosition,
        Keyword.SmallestPixelValueInSeries,
        Keyword.LargestPixelValueInSeries,
        Keyword.RequestAttributesSequence,
        Keyword.PerformedProcedureStepID,
        Keyword.PerformedProcedureStepStartDate,
        Keyword.PerformedProcedureStepStartTime,
        Keyword.PerformedProcedureStepDescription,
        Keyword.PerformedProcedureCodeSequence,
        Keyword.CommentsOnThePerformedProcedureStep
    };

}
