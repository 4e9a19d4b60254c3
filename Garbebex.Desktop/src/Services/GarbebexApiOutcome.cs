/*
 * Result categories for server API calls, with explicit numeric values and Ok as zero.
 */
namespace Garbebex.Desktop.Services;

public enum GarbebexApiOutcome
{
    Ok = 0,
    BadRequest = 1,
    Unauthorized = 2,
    Forbidden = 3,
    NotFound = 4,
    Conflict = 5,
    RateLimited = 6,
    CaptchaRequired = 7,
    PortalChanged = 8,
    SunatUnavailable = 9,
    NetworkError = 10,
    ServerError = 11,
}
