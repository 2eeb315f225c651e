// Stand-in for Windows' package deployment API: registrations are files under the user's local application data.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string fullName) => Id = new PackageId(fullName);
        public PackageId Id { get; }
    }

    public class PackageId
    {
        internal PackageId(string fullName) => FullName = fullName;
        public string FullName { get; }
    }
}

namespace Windows.Management.Deployment
{
    public class AddPackageOptions
    {
        public Uri ExternalLocationUri { get; set; }
    }

    public class DeploymentResult
    {
        internal DeploymentResult(string errorText) => ErrorText = errorText;
        public string ErrorText { get; }
    }

    public class DeploymentOperation
    {
        private readonly object gate = new object();
        private Action<DeploymentOperation, AsyncStatus> completed;

        // Runs the work off the calling thread; what it throws ends the operation in Error.
        internal DeploymentOperation(Action work) => Task.Run(() =>
        {
            Exception error = null;
            try { work(); }
            catch (Exception ex) { error = new Exception(ex.Message); } // never thrown: one line, no stack trace
            Action<DeploymentOperation, AsyncStatus> handler;
            lock (gate)
            {
                ErrorCode = error;
                Status = error == null ? AsyncStatus.Completed : AsyncStatus.Error;
                handler = completed;
            }
            handler?.Invoke(this, Status);
        });

        public AsyncStatus Status { get; private set; }
        public Exception ErrorCode { get; private set; }
        public DeploymentResult GetResults() => new DeploymentResult(ErrorCode?.Message ?? "");

        // As on Windows, a handler set after the operation has finished is called at once.
        public Action<DeploymentOperation, AsyncStatus> Completed
        {
            get => completed;
            set
            {
                bool finished;
                lock (gate) { completed = value; finished = Status != AsyncStatus.Started; }
                if (finished) value?.Invoke(this, Status);
            }
        }
    }

    public class PackageManager
    {
        private static readonly string Store = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "PackageDeploymentStub")).FullName;

        /// <summary>
        /// The options argument is ignored, so an ExternalLocationUri has no effect here, while
        /// Windows uses it for the package's external content; nothing is installed, and the
        /// package is only recorded as a file named by its full name and holding its family name.
        /// </summary>
        public DeploymentOperation AddPackageByUriAsync(Uri packageUri, AddPackageOptions options) => new DeploymentOperation(() =>
        {
            using ZipArchive package = ZipFile.OpenRead(packageUri.LocalPath);
            ZipArchiveEntry manifest = package.GetEntry("AppxManifest.xml")
                ?? throw new InvalidDataException("No AppxManifest.xml in " + packageUri.LocalPath);
            using Stream stream = manifest.Open();
            XElement identity = XDocument.Load(stream).Descendants().First(e => e.Name.LocalName == "Identity");
            string name = (string)identity.Attribute("Name");
            string publisherId = PublisherId((string)identity.Attribute("Publisher"));
            string fullName = string.Join("_", name, (string)identity.Attribute("Version"),
                (string)identity.Attribute("ProcessorArchitecture") ?? "neutral", "", publisherId);
            File.WriteAllText(Path.Combine(Store, fullName), name + "_" + publisherId);
        });

        /// <summary>
        /// userSecurityId is ignored and every recorded package of the family is returned, whereas
        /// Windows looks up the packages of the given user.
        /// </summary>
        public Package[] FindPackagesForUser(string userSecurityId, string packageFamilyName) => Directory.GetFiles(Store)
            .Where(file => File.ReadAllText(file) == packageFamilyName).Select(file => new Package(Path.GetFileName(file))).ToArray();

        public DeploymentOperation RemovePackageAsync(string packageFullName) => new DeploymentOperation(() =>
        {
            string file = Path.Combine(Store, packageFullName);
            if (!File.Exists(file))
                throw new ArgumentException("Package not found: " + packageFullName);
            File.Delete(file);
        });

        // As Windows forms it: the first 8 bytes of SHA-256 over the UTF-16LE publisher, with one zero bit
        // appended, written as 13 base-32 characters.
        private static string PublisherId(string publisher)
        {
            byte[] hash = SHA256.HashData(Encoding.Unicode.GetBytes(publisher));
            UInt128 bits = (UInt128)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(hash) << 1;
            const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
            return new string(Enumerable.Range(0, 13).Select(i => alphabet[(int)(bits >> (5 * (12 - i))) & 31]).ToArray());
        }
    }
}
