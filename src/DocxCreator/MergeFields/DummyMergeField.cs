namespace DocxCreator.MergeFields
{
    public class DummyMergeField : MergeFieldBase
    {
        public DummyMergeField(string tag)
        {
            propertyTag = tag;
            Initialize();
        }
        public static DummyMergeField CreateWithDSPraefix(string settings)
        {
            // Produces a tag that starts "veltevik|DocuSign||", so Initialize sees the "veltevik" prefix
            // with "DocuSign" as the entity part and an empty table part before the given
            // settings.
            return new DummyMergeField(defaultStartTagDocuSign + settings);
        }
        private static string defaultStartTagDocuSign = "veltevik|DocuSign||";
    }
}
