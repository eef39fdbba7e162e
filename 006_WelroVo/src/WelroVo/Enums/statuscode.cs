/*
 * Status codes whose values fit in 16 bits; Success is 0 and so the default, Cancel is 0xFE00, and
 * the rest lie between 0x0105 and 0x0213.
 */
namespace WelroVo.Enums
{
    public enum StatusCode
    {
        NoSuchAttribute = 0x0105,
        InvalidAttributeValue = 0x0106,
        AttributeListError = 0x0107,
        ProcessingFailure = 0x0110,
        DuplicateSOPInstance = 0x0111,
        NoSuchObjectInstance = 0x0112,
        NoSuchEventType = 0x0113,
        NoSuchArgument = 0x0114,
        InvalidArgumentValue = 0x0115,
        AttributeValueOutOfRange = 0x0116,
        InvalidObjectInstance = 0x0117,
        NoSuchSOPClass = 0x0118,
        ClassInstanceConflict = 0x0119,
        MissingAttribute = 0x0120,
        MissingAttributeValue = 0x0121,
        SOPClassNotSupported = 0x0122,
        NoSuchActionType = 0x0123,
        /// <summary>
        /// Codes 0x0210 to 0x0213 form a block apart from the 0x01xx codes above, and there are
        /// gaps such as 0x0108 to 0x010F.
        /// </summary>
        DuplicateInvocation = 0x0210,
        UnrecognizedOperation = 0x0211,
        MistypedArgument = 0x0212,
        ResourceLimitation = 0x0213,
        Cancel = 0xFE00,
        Success = 0x0000
    }
}
