/*
 * Three results of opening checkout; Opened is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum CheckoutOutcome
{
    Opened,
    CouldNotStart,
    BrowserUnavailable,
}
