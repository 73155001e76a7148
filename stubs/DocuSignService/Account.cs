// Part of the stand-in for DocuSign's eSignature REST service: the accounts, users and envelopes
// it keeps in memory.
namespace DocuSignService
{
    using System;
    using System.Collections.Generic;
    using DocuSign.eSign.Model;

    public class Account
    {
        public string AccountId { get; set; }
        public string AccountIdGuid { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public AccountSettingsInformation Settings { get; set; } = new AccountSettingsInformation();
        public List<User> Users { get; } = new List<User>();
        /// <summary>
        /// Only two fixed permission profiles exist here, with ids 1 and 2, and only their sending
        /// setting is filled. A DocuSign account comes with more profiles, among them a sender
        /// profile.
        /// </summary>
        public Dictionary<string, PermissionProfile> PermissionProfiles { get; } = new Dictionary<string, PermissionProfile>
        {
            ["1"] = new PermissionProfile { PermissionProfileId = "1", PermissionProfileName = "Account Administrator", Settings = new AccountRoleSettings { AllowEnvelopeSending = "true" } },
            ["2"] = new PermissionProfile { PermissionProfileId = "2", PermissionProfileName = "Viewer", Settings = new AccountRoleSettings { AllowEnvelopeSending = "false" } },
        };
        public Dictionary<string, Envelope> Envelopes { get; } = new Dictionary<string, Envelope>();

        /// <summary>Adds a user with the administrator profile, or with the viewer profile that may not send.</summary>
        public User AddUser(string email, string password, string userName, bool canSend = true)
        {
            var user = new User { Email = email, Password = password, UserName = userName, PermissionProfileId = canSend ? "1" : "2" };
            Users.Add(user);
            return user;
        }

        internal User FindUser(string emailOrId)
        {
            return Users.Find(u => string.Equals(u.Email, emailOrId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(u.UserId, emailOrId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class User
    {
        public string UserId { get; set; } = Guid.NewGuid().ToString();
        public string Email { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string PermissionProfileId { get; set; }
    }

    public class Envelope
    {
        public string EnvelopeId { get; set; } = Guid.NewGuid().ToString();
        public string Status { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBlurb { get; set; }
        public User Sender { get; set; }
        public List<EnvelopeFile> Documents { get; } = new List<EnvelopeFile>();
        public Recipients Recipients { get; } = new Recipients { Signers = new List<Signer>(), InPersonSigners = new List<InPersonSigner>() };
    }

    public class EnvelopeFile
    {
        public string DocumentId { get; set; }
        public string Name { get; set; }
        public string FileExtension { get; set; }
        public byte[] Bytes { get; set; }
    }
}
