/*
 * An internal class with only an empty public constructor, holding no state.
 */
namespace Continuum.Classes
{
    class Checkpoint
    {
        public Checkpoint()
        {

        }
    }
}
