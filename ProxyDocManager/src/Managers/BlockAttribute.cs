/*
 * Pairs a Teigha attribute object with the name of the block it belongs to, both fixed at
 * construction.
 */
using Teigha.TD;

namespace ProxyDocManager.Managers
{
    public class BlockAttribute
    {
        public BlockAttribute(OdDbAttribute attribute, string block_name)
        {
            Attribute = attribute;
            BlockName = block_name;
        }

        public OdDbAttribute Attribute { get; }
        public string BlockName { get; }
    }
}
