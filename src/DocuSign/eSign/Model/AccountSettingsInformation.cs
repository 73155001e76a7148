namespace DocuSign.eSign.Model
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Runtime.Serialization;

    [DataContract]
    public partial class AccountSettingsInformation : IEquatable<AccountSettingsInformation>, IValidatableObject
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AccountSettingsInformation" /> class.
        /// </summary>
        public AccountSettingsInformation()
        {
        }
    }
}
