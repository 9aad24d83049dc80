/*
 * Gives a list of Actor objects its own type without adding members.
 */
using System.Collections.Generic;

namespace Continuum.Classes
{
    class ActorCollection : List<Actor>
    {
    }
}
