/*
 * Holds the current licensing status shared between LicenseManager and its readers. One lock
 * guards every read and write, and the initial value is NoLicenseYet.
 */
namespace Garbebex.Auth.Licensing;

public sealed class LicensingState
{
    private readonly object _lock = new();
    private LicensingStatus _current = LicensingStatus.NoLicenseYet();

    public LicensingStatus Current
    {
        get
        {
            lock (_lock)
            {
                return _current;
            }
        }
    }

    public void Set(LicensingStatus status)
    {
        lock (_lock)
        {
            _current = status;
        }
    }
}
