/*
 * Contract for loading a ProductConfiguration from a named file.
 */
namespace EVVOLOR.Base.Interfaces
{

    public interface IProductConfigurationReader
    {
        ProductConfiguration Reader(string filename);
    }
}
