/*
 * Holds a Windows account name with an optional password, where equality and hashing use only the
 * upper-cased user name and ignore the password. Shared instances for the LocalService,
 * NetworkService and LocalSystem accounts take their names from well-known SIDs when the type
 * initializes.
 */
#nullable enable

using System.Runtime.Versioning;

namespace MeldaRix.StorageCenter.SzcCli.Interop;


[SupportedOSPlatform("windows")]
public record Credentials( string UserName, string? Password )
{


    public virtual bool Equals( Credentials? other )
    {
        if( other is null )
            return false;
        if( ReferenceEquals( this, other ) )
            return true;
        // Because the password is not compared, two records for the same account with different
        // passwords are equal.
        return UserName.ToUpper() == other.UserName.ToUpper();
    }


    /// <summary>
    /// Uses the same upper-cased name as Equals, so equal records hash alike.
    /// </summary>
    public override int GetHashCode() => UserName.ToUpper().GetHashCode();
    public static Credentials LocalService { get; } = new( GetKnownSidUserName( System.Security.Principal.WellKnownSidType.LocalServiceSid ), null );
    public static Credentials NetworkService { get; } = new( GetKnownSidUserName( System.Security.Principal.WellKnownSidType.NetworkServiceSid ), null );
    public static Credentials LocalSystem { get; } = new( GetKnownSidUserName( System.Security.Principal.WellKnownSidType.LocalSystemSid ), null );
    /// <summary>
    /// Translates the SID to its NT account name in upper case.
    /// </summary>
    private static string GetKnownSidUserName( System.Security.Principal.WellKnownSidType sid ) => new System.Security.Principal.SecurityIdentifier( sid, null ).Translate( typeof( System.Security.Principal.NTAccount ) ).Value.ToUpper();
}
