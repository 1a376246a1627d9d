// Stand-in for DORRAVEL.Models, which is not available here: only the members that InfoPredict
// uses.
namespace DORRAVEL.Models.Fitting
{
    /// <summary>
    /// The purpose of a fitting. Unknown comes first so that it is the default.
    /// </summary>
    public enum ProgramCode
    {
        Unknown,
        Manual,
        APT_Full_On,
        Pediatric
    }
}
