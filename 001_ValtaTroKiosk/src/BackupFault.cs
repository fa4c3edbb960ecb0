namespace ValtaTro.Kiosk;

/// <summary>Why a backup could not be restored.</summary>
public enum BackupFault
{
    NotABackup = 0,
    UnknownFormat = 1,
    WrongPasswordOrDamaged = 2,
}
