/*
 * The two states an application can be reported in: Unknown, Running.
 */
namespace Pram
{
    public enum ApplicationStatus
    {
        Unknown,
        Running
    }
}
