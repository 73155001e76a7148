/*
 * Declares an empty ValidationContext class in the DataAnnotations namespace.
 */
namespace System.ComponentModel.DataAnnotations
{
    public class ValidationContext
    {
    }
}
