/*
 * Explicit numeric codes for three job kinds; UploadJob.GetJobType returns Upload.
 */
namespace SynergyFileServerContracts
{
    public enum JobType
    {
        Upload = 0,
        Download = 1,
        DocumentOperation = 2,
    }
}
