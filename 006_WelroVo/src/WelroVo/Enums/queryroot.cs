/*
 * Query roots with explicit codes; 3 and 5 to 8 are unassigned, and None is 0.
 */
namespace WelroVo.Enums
{
    public enum QueryRoot
    {
        None = 0,
        Patient = 1,
        Study = 2,
        CompositeInstance = 4,
        PatientStudyOnly = 9,
        ModalityWorklist = 10,
        GeneralPurposeWorklist = 11
    }
}
