/*
 * Executable file formats ELF, MachO, WASM and PE, plus Unknown.
 */
namespace Pram
{
    public enum ExecutableFileType
    {
        Unknown,
        ELF,
        MachO,
        WASM,
        PE
    }
}
