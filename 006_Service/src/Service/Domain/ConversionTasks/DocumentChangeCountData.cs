/*
 * Carries the one change count that DocumentChangeCountTask publishes to its observers.
 */
namespace Service.Domain.ConversionTasks
{
    class DocumentChangeCountData
    {
        public int ChangeCount { get; set; }
    }
}
