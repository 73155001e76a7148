/*
 * Byte-backed identifiers for signature providers, where 0xff rather than zero means none.
 */
namespace AutoMergePlugin.ElectronicSignatureServices
{
    public enum SignService : byte
    {
        DocuSign = 0,
        AssureSign = 1,
        AdobeSign = 2,
        NONE = 0xff
    }
}
