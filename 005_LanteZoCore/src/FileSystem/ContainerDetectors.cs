/*
 * Combines several container detectors into one. A name counts as a container if any detector
 * accepts it, and the location comes from the first detector, in constructor order, that accepts
 * the path's file name.
 */
using System.Linq;

namespace LanteZo.Core.FileSystem
{
    public sealed class LinkListingRefusedException : UnauthorizedAccessException
    {
        public string Link { get; }

        public Resources.Location Target { get; }
    }

    public sealed class ContainerDetectors : IContainerDetector
    {
        private IContainerDetector[] detectors;

        public ContainerDetectors(params IContainerDetector[] detectors)
        {
            this.detectors = detectors;
        }

        public bool IsContainer(string fileName)
        {
            return detectors.Any(d => d.IsContainer(fileName));
        }

        public Resources.Location GetContainerLocation(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            // Only the file name part is tested, but the chosen detector gets the full path; with
            // no match the result is null.
            return detectors.FirstOrDefault(d => d.IsContainer(fileName))?.GetContainerLocation(filePath);
        }
    }
}
