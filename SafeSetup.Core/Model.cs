namespace SafeSetup.Core;

/// <summary>The verdict of one check.</summary>
public enum Status
{
    Pass,
    Fail,
    Warn,
    Info,
    /// <summary>The check could not be made from here, usually for lack of elevation.</summary>
    Unknown,
}

/// <summary>Where a fix stands once it has been tried.</summary>
public enum FixStatus
{
    Applied,
    AppliedNeedsRestart,
    NothingToDo,
    NeedsElevation,
    Failed,
}

/// <summary>Who the Edge lockdown is aimed at: the child's own account, or every account.</summary>
public enum PolicyScope
{
    User,
    Machine,
}

/// <summary>The hive one planned value is written to.</summary>
public enum PolicyTarget
{
    Machine,
    ChildUser,
}

/// <summary>What a planned change does to the value it addresses.</summary>
public enum ChangeKind
{
    AlreadyCorrect,
    Create,
    Change,
    Delete,
}

/// <summary>How a failing check is repaired.</summary>
public enum FixKind
{
    /// <summary>SafeSetup writes the policies itself.</summary>
    Automatic,
    OpenSettings,
    Manual,
    Elevate,
    RemoteAccess,
    Watchdog,
}

/// <summary>How an account signs in.</summary>
public enum AccountKind
{
    Local,
    MicrosoftAccount,
    /// <summary>A work or school account (Entra ID, formerly Azure AD).</summary>
    Entra,
}
