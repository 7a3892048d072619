using System.DirectoryServices.Protocols;
using LorviRio.MgmtTool.Dal.Models;

namespace LorviRio.MgmtTool.Api.Services.AD.Models;

/// <summary>
/// https://learn.microsoft.com/de-de/troubleshoot/windows-server/identity/useraccountcontrol-manipulate-account-properties
/// </summary>
[Flags]
public enum UserAccountControls : int
{
    /// <summary>
    /// Each member is a single bit, so values combine with bitwise OR and are tested with HasFlag.
    /// For example, 0x0202 is NORMAL_ACCOUNT plus ACCOUNTDISABLE.
    /// </summary>
    SCRIPT = 0x0001,                                                // (logon script runs) DynamicObjects cannot have this flag
    ACCOUNTDISABLE = 0x0002,                                        // (account is disabled) DynamicObjects cannot have this flag
    HOMEDIR_REQUIRED = 0x0008,                                      // (a home directory is required)//pure virtual DynamicObjects cannot have this flag set 
    LOCKOUT = 0x0010,                                               // (account is currently locked out)
    PASSWD_NOTREQD = 0x0020,                                        // (no passwordis required)
    PASSWD_CANT_CHANGE = 0x0040,                                    // it's a not settable Attribute for the user)
    ENCRYPTED_TEXT_PWD_ALLOWED = 0x0080,                            // (encrypted text passwordis allowed)
    TEMP_DUPLICATE_ACCOUNT = 0x0100,                                // (this is ap rimary account for a userwhose home domain is not this domain)
    NORMAL_ACCOUNT = 0x0200,                                        // (this is ad efault account type that represents atypical user)
    INTERDOMAIN_TRUST_ACCOUNT = 0x0800,                             // (a permit to trust account for adomain that trusts other domains)
    WORKSTATION_TRUST_ACCOUNT = 0x1000,                             // (a computer account for acomputer that is not a DC)
    SERVER_TRUST_ACCOUNT = 0x2000,                                  // (a computer account for aDC)
    DONT_EXPIRE_PASSWORD = 0x10000,
    MNS_LOGON_ACCOUNT = 0x20000,                                    // (Microsoft Exchange 2000 MS DOS logon account; pure)virtual  DynamicObjects cannot have this flag set
    SMARTCARD_REQUIRED = 0x40000,                                   // requires smart card)(when this flag is set, it forces the user to log on by using a smart card.)
    TRUSTED_FOR_DELEGATION = 0x80000,                               // (writethis flag to 1 to enable. inter-forest trusts may require the presence of this flag as it designates specific users for authentication to forests.)
    NOT_DELEGATED = 0x100000,
    USE_DES_KEY_ONLY = 0x200000,
    DONT_REQ_PREAUTH = 0x400000,
    PASSWORD_EXPIRED = 0x800000,
    TRUSTED_TO_AUTH_FOR_DELEGATION = 0x1000000,
    PARTIAL_SECRETS_ACCOUNT = 0x04000000,
}

/// <summary>
/// Holds one user entry read from AD. ToModel turns it into a new ApplicationUser, and WriteToModel
/// copies it onto an existing one.
/// </summary>
public class SearchUserResult
{
    /// <summary>
    /// Each value is a single bit.
    /// </summary>
    public enum GroupType : int
    {
        Global = 0x00000002,
        DomainLocal = 0x00000004,
        Universal = 0x00000008,
    }

    #region Properties
    public string? Username { get; set; }

    public string? UPN { get; set; }
    /// <summary>
    /// AD Global UUID used for identification, every object has a unique UUID, remember never try to convert to a non byte array
    /// </summary>
    public byte[]? ObjectGuid { get; set; } = default;
    /// <summary>
    /// Security ID try to not use it unless needed
    /// </summary>
    public string? Sid { get; set; } = default;
    /// <summary>
    /// Common name holding the username To be used in gui or API
    /// </summary>
    public string? CommonName { get; set; } = default;
    /// <summary>
    /// AD Attribute cn holding the last name
    /// </summary>
    public string? Surname { get; set; } = default;
    /// <summary>
    /// AD Attribute givenName holding the first name
    /// </summary>
    public string? GivenName { get; set; } = default;
    /// <summary>
    /// AD Attribute mail holding the user mail Address manager should contain only email notifications
    /// </summary>
    public string? MailAddress { get; set; } = default;
    /// <summary>
    /// AD Attribute primaryGroupId user primary Group Id, ganot be a distrobutionGroup
    /// </summary>
    public string? PrimaryGroupId { get; set; } = default;
    /// <summary>
    /// AD Attribute userAccountControl property flag contains information about the user
    /// </summary>
    public UserAccountControls UserAccountControl { get; set; } = default;
    /// <summary>
    /// AD Higher group types contain the lower group types
    /// </summary>
    public GroupType PrimaryGroupType { get; set; } = default;
    /// <summary>
    /// AD Attribute wWWHomePage website Manager should contain link to this page in the user email
    /// </summary>
    public string? WebSite { get; set; } = default;
    /// <summary>
    /// AD Attribute title holding the user title
    /// </summary>
    public string? Title { get; set; } = default;
    /// <summary>
    /// AD Attribute description holding a manually or template entry manager should use to identify user
    /// </summary>
    public string? Userdescription { get; set; } = default;
    /// <summary>
    /// AD Attribute telephoneNumber
    /// </summary>
    public string? TelephoneNumber { get; set; } = default;
    /// <summary>
    /// AD Attribute department
    /// </summary>
    public string? Company { get; set; } = default;
    /// <summary>
    /// AD Attribute memberOf holding the names of the groups the user is in
    /// </summary>
    public List<string>? MemberOfGroups { get; set; } = default;


    #endregion

    /// <summary>
    /// Builds a new user flagged as an AD user. GivenName, Surname, Username and UPN become empty
    /// strings when null; the other text fields stay null. new Guid(byte[]) needs exactly 16 bytes
    /// and throws ArgumentException otherwise, and a null ObjectGuid maps to Guid.Empty.
    /// </summary>
    public ApplicationUser ToModel()
    {
        return new ApplicationUser()
        {
            GivenName = GivenName ?? String.Empty,
            Surname = Surname ?? String.Empty,
            CommonName = CommonName,
            Username = Username ?? String.Empty,
            UPN = UPN ?? String.Empty,
            ObjectGuid = ObjectGuid != null ? new Guid(ObjectGuid) : Guid.Empty,
            Company = Company,
            Sid = Sid,
            Userdescription = Userdescription,
            PrimaryGroupId = PrimaryGroupId,
            SystemAccount = IsSystemAccount(),
            Address = MailAddress,
            TelephoneNumber = TelephoneNumber,
            Title = Title,
            WebSite = WebSite,
            IsAdUser = true
        };
    }

    /// <summary>
    /// Overwrites every mapped field on orig, so fields that are null here are cleared there.
    /// Unlike ToModel, GivenName and Surname are written as null rather than empty. Always returns
    /// true.
    /// </summary>
    public bool WriteToModel(ApplicationUser orig)
    {
        orig.GivenName = GivenName;
        orig.Surname = Surname;
        orig.CommonName = CommonName;
        orig.Username = Username ?? String.Empty;
        orig.UPN = UPN ?? String.Empty;
        // Same 16-byte rule as in ToModel. A wrong length throws after the earlier fields are set,
        // which leaves orig partly updated.
        orig.ObjectGuid = ObjectGuid != null ? new Guid(ObjectGuid) : Guid.Empty;
        orig.Company = Company;
        orig.Sid = Sid;
        orig.Userdescription = Userdescription;
        orig.PrimaryGroupId = PrimaryGroupId;
        orig.SystemAccount = IsSystemAccount();
        orig.Address = MailAddress;
        orig.TelephoneNumber = TelephoneNumber;
        orig.Title = Title;
        orig.WebSite = WebSite;
        orig.IsAdUser = true;
        return true;
    }
    /// <summary>
    /// checks if this is a system account these account types shoud not be used for login
    /// </summary>
    /// <returns></returns>
    public bool IsSystemAccount()
    {
        // Any one of these bits marks the account as a system account. Each entry is a single bit,
        // so HasFlag tests only that bit. For example, 0x0201 (NORMAL_ACCOUNT with SCRIPT) gives
        // true, 0x0200 gives false, and the default 0 gives false.
        UserAccountControls[] systemAccountControls = {
            UserAccountControls.SCRIPT
            ,
            UserAccountControls.TEMP_DUPLICATE_ACCOUNT
            ,
            UserAccountControls.WORKSTATION_TRUST_ACCOUNT
            ,
            UserAccountControls.INTERDOMAIN_TRUST_ACCOUNT
            ,
            UserAccountControls.MNS_LOGON_ACCOUNT
            ,
            UserAccountControls.SERVER_TRUST_ACCOUNT,
        };
        return systemAccountControls.Any(a => UserAccountControl.HasFlag(a));
    }

}
