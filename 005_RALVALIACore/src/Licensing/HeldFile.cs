/*
 * Pairs a Code string with a Since string in an immutable record; two instances are equal when
 * both strings match.
 */
namespace RALVALIA.Core.Licensing;

internal sealed record HeldFile(string Code, string Since);
