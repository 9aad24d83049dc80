namespace Continuum.Classes
{
    /// <summary>
    /// A named fund that actors post to.
    /// </summary>
    public class Fund
    {
        public string Name;
    }
}
