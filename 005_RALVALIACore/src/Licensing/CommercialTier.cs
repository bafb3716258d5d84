/*
 * Three commercial tiers; Individual is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum CommercialTier
{
    Individual,
    Pro,
    Team,
}
