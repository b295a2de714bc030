namespace SelraNix.ML
{
    /// <summary>
    /// The item property keys the plug-ins read, with the values of MEC.ItemSchema
    /// </summary>
    public class ItemSchema
    {
        public const string PROPID_ItemAddrTo = MEC.ItemSchema.PROPID_ItemAddrTo;
        public const string PROPID_ItemAddrCc = MEC.ItemSchema.PROPID_ItemAddrCc;
        public const string PROPID_ItemSenderEmailAddress = MEC.ItemSchema.PROPID_ItemSenderEmailAddress;
        public const string PROPID_ItemRawDataFile = MEC.ItemSchema.PROPID_ItemRawDataFile;
        public const string PROPID_ItemSourceClassId = MEC.ItemSchema.PROPID_ItemSourceClassId;
        public const string PROPID_ItemSourceId = MEC.ItemSchema.PROPID_ItemSourceId;
    }
}
