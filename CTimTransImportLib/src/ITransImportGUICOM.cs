/*
 * Declares a contract with a read-write object property and a string-taking Activate method
 * returning bool.
 */
namespace CTimTransImportLib
{
    public interface ITransImportGUICOM
    {
        object us { get; set; }

        bool Activate(string where);
    }
}
