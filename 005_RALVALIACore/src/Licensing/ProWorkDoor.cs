/*
 * Eight actions named by this enum; CreateScript is the zero default.
 */
namespace RALVALIA.Core.Licensing;

public enum ProWorkDoor
{
    CreateScript,
    EditScript,
    ImportFile,
    SlidesCreate,
    SlidesEdit,
    Present,
    Record,
    MakePresentation,
}
