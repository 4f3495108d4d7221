/*
 * Pairs a node id with a name, which ToString returns.
 */
namespace EvroLin
{
    internal sealed class NodeItem
    {
        public string Id, Name;
        public override string ToString() { return Name; }
    }
}
