// DriveService: replaces DriveService, FilesResource and its Get/Export requests from the
// Google.Apis.Drive.v3 package, with only what GoogleSlidesSyncService calls, on the real
// Google.Apis client base and the Drive v3 REST endpoint.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Google.Apis.Discovery;
using Google.Apis.Download;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Drive.v3
{
    /// <summary>
    /// Unlike the package's DriveService, which also has a parameterless constructor and resources
    /// beyond Files, this stub takes only an Initializer and exposes only Files.
    /// </summary>
    public class DriveService : BaseClientService
    {
        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public override string Name => "drive";
        public override string BaseUri => BaseUriOverride ?? "https://www.googleapis.com/drive/v3/";
        public override string BasePath => "drive/v3/";
        public override IList<string> Features => new string[0];

        public virtual FilesResource Files { get; }

        public class Scope
        {
            public const string DriveReadonly = "https://www.googleapis.com/auth/drive.readonly";
        }
    }

    /// <summary>
    /// Only Get and Export are offered here, while the package's FilesResource also creates, lists,
    /// updates, copies and deletes files.
    /// </summary>
    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        public virtual GetRequest Get(string fileId) => new GetRequest(_service, fileId);

        public virtual ExportRequest Export(string fileId, string mimeType) => new ExportRequest(_service, fileId, mimeType);

        // GET files/{fileId}: the file's metadata, or its content with DownloadAsync (alt=media).
        public class GetRequest : ClientServiceRequest<Data.File>
        {
            public GetRequest(IClientService service, string fileId) : base(service)
            {
                FileId = fileId;
                InitParameters();
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            [RequestParameter("fields", RequestParameterType.Query)]
            public virtual string Fields { get; set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "files/{fileId}";

            /// <summary>
            /// Only fileId and fields are registered here, while the package's GetRequest also
            /// takes optional parameters such as supportsAllDrives.
            /// </summary>
            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("fileId", new Parameter { Name = "fileId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("fields", new Parameter { Name = "fields", IsRequired = false, ParameterType = "query" });
            }

            public virtual Task<IDownloadProgress> DownloadAsync(Stream stream)
            {
                return new MediaDownloader(Service).DownloadAsync(GenerateRequestUri(), stream);
            }
        }

        // GET files/{fileId}/export?mimeType=...: a Google Workspace document converted to mimeType.
        public class ExportRequest : ClientServiceRequest<string>
        {
            public ExportRequest(IClientService service, string fileId, string mimeType) : base(service)
            {
                FileId = fileId;
                MimeType = mimeType;
                InitParameters();
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; private set; }

            [RequestParameter("mimeType", RequestParameterType.Query)]
            public virtual string MimeType { get; private set; }

            public override string MethodName => "export";
            public override string HttpMethod => "GET";
            public override string RestPath => "files/{fileId}/export";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("fileId", new Parameter { Name = "fileId", IsRequired = true, ParameterType = "path" });
                RequestParameters.Add("mimeType", new Parameter { Name = "mimeType", IsRequired = true, ParameterType = "query" });
            }

            public virtual Task<IDownloadProgress> DownloadAsync(Stream stream)
            {
                return new MediaDownloader(Service).DownloadAsync(GenerateRequestUri(), stream);
            }
        }
    }
}
