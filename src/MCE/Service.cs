/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace RENMETO.Util.MCE
{
    public class Service
    {
        public Service()
        { }
    }
}
