/*
 * Pairs a file name with a hash string, visible only inside this assembly.
 */
namespace BreakingPoint
{
    class UpdateFile
    {
        public string Name { get; set; }
        public string Hash { get; set; }
    }
}
