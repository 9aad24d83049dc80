using System;
using System.Collections.Generic;

namespace Continuum.Classes
{
    /// <summary>
    /// Holds the funds and actors of one projection.
    /// </summary>
    class Projector
    {
        public List<Fund> Funds = new List<Fund>();
        public ActorCollection Actors = new ActorCollection();

        /// <summary>
        /// The actor with exactly this name, or null when there is none.
        /// </summary>
        public Actor FindActor(string name)
        {
            return Actors.Find(delegate (Actor a) { return string.Equals(a.Name, name, StringComparison.Ordinal); });
        }
    }
}
