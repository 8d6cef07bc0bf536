/*
 * Holds a barcode text and generator id, and counts as valid when either is non-empty.
 */
namespace DataMan
{
    internal struct DataSent
    {
        public string text { get; set; }
        public string generatorId { get; set; }

        public bool ValidData()
        {
            return !string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(generatorId);
        }
    }
}
