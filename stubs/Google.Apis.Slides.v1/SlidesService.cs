// SlidesService: replaces SlidesService, PresentationsResource and its Get request from the
// Google.Apis.Slides.v1 package, with only what GoogleSlidesSyncService calls, on the real
// Google.Apis client base and the Slides v1 REST endpoint.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Slides.v1
{
    public class SlidesService : BaseClientService
    {
        public SlidesService(Initializer initializer) : base(initializer)
        {
            Presentations = new PresentationsResource(this);
        }

        public override string Name => "slides";
        public override string BaseUri => BaseUriOverride ?? "https://slides.googleapis.com/v1/";
        public override string BasePath => "v1/";
        public override IList<string> Features => new string[0];

        public virtual PresentationsResource Presentations { get; }

        /// <summary>
        /// This stub's Scope holds only the read-only presentations scope, while the library's also
        /// lists others, such as full presentations access.
        /// </summary>
        public class Scope
        {
            public const string PresentationsReadonly = "https://www.googleapis.com/auth/presentations.readonly";
        }
    }

    public class PresentationsResource
    {
        private readonly IClientService _service;

        public PresentationsResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>
        /// Get is the only request here, while the library's PresentationsResource also offers
        /// Create, BatchUpdate and Pages.
        /// </summary>
        public virtual GetRequest Get(string presentationId) => new GetRequest(_service, presentationId);

        // GET presentations/{presentationId}: the whole presentation.
        public class GetRequest : ClientServiceRequest<Data.Presentation>
        {
            public GetRequest(IClientService service, string presentationId) : base(service)
            {
                PresentationId = presentationId;
                InitParameters();
            }

            [RequestParameter("presentationId", RequestParameterType.Path)]
            public virtual string PresentationId { get; private set; }

            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "presentations/{presentationId}";

            protected override void InitParameters()
            {
                base.InitParameters();
                RequestParameters.Add("presentationId", new Parameter { Name = "presentationId", IsRequired = true, ParameterType = "path" });
            }
        }
    }
}
