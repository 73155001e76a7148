/*
 * Two interfaces: one for an object with a settable ErrorDetails, and one exposing a getter-only
 * list of such objects.
 */
using DocuSign.eSign.Model;

namespace DocuSign.eSign
{
    public interface IErrorDetails
    {
        ErrorDetails ErrorDetails { get; set; }
    }

    public interface IErrorDetailsList
    {
         System.Collections.Generic.List<IErrorDetails> ErrorDetailsList { get; }
     }
}
