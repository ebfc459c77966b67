/*
 * Holds a data file name as a shared string constant.
 */
namespace EBuzzSchedulerBL
{
    public class Constants
    {
        public const string C_S_SingleConstring = "SingleConStrings.DAT";
    }
}
