namespace LanteZo.Core.State;

/// <summary>A machine launch guard's permit for ordinary state writes while no scan owns the machine.</summary>
public interface ILaunchPermit
{
    /// <summary>Runs a startup write while the guard is shared (no scan): refused once a scan is exclusive.</summary>
    T WithOrdinaryStartupPermit<T>(Func<T> action);

    /// <summary>Holds ordinary work: while the lease is held, this process enters no exclusive scan.</summary>
    ILaunchWorkLease HoldOrdinaryWork();
}

/// <summary>One held stretch of ordinary work under a machine guard.</summary>
public interface ILaunchWorkLease : IDisposable
{
    /// <summary>Throws when the guard no longer backs the lease.</summary>
    void Verify();
}

/// <summary>A held account mutation owner: a lock bound to what was opened.</summary>
public interface IAccountOwnerHold : IDisposable
{
    /// <summary>Throws when the hold is no longer bound to the owner it took.</summary>
    void Verify();
}
