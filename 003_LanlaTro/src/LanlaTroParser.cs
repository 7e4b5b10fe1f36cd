/*
 * Declares a parser class that has no members besides a private, empty constructor.
 */
namespace LanlaTro
{
    /// <summary>
    /// The constructor has no access modifier, so it is private and outside code cannot create
    /// instances.
    /// </summary>
    public class LanlaTroParser
    {
        //Empty constructor
        LanlaTroParser()
        {
        }
    }
}
