// Stand-in for the OPC Foundation .NET API (namespace Opc.Da): items and their values.
namespace Opc.Da
{
    public class Item : ItemIdentifier
    {
        public Item()
        {
        }

        public Item(ItemIdentifier item) : base(item)
        {
        }
    }

    public class ItemValue : ItemIdentifier
    {
        public object Value { get; set; }
        public string Quality { get; set; }

        public ItemValue(ItemIdentifier item) : base(item)
        {
        }
    }

    public class ItemValueResult : ItemValue
    {
        public ResultID ResultID { get; set; }

        public ItemValueResult(ItemIdentifier item) : base(item)
        {
        }
    }
}
