// Stand-in for the Google.Apis.PeopleService.v1 client library, which NuGet does not serve here.
// Written from what HABGSync's GoogleServer calls, on the served Google.Apis core: every request
// goes over HTTP, as JSON, to the People API's public REST paths under the service's base address.
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.PeopleService.v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.PeopleService.v1
{
    public class PeopleServiceService : BaseClientService
    {
        public PeopleServiceService(Initializer initializer)
            : base(initializer)
        {
            // Only People is set up; unlike the library's service, this one has no ContactGroups
            // property, so ContactGroupsResource has to be built directly on the service.
            People = new PeopleResource(this);
        }

        public PeopleResource People { get; private set; }

        public override string Name { get { return "people"; } }
        public override string BaseUri { get { return BaseUriOverride ?? "https://people.googleapis.com/"; } }
        public override string BasePath { get { return ""; } }
        public override string BatchUri { get { return BaseUri + "batch"; } }
        public override string BatchPath { get { return "batch"; } }
        public override IList<string> Features { get { return new string[0]; } }

        public class Scope
        {
            public const string Contacts = "https://www.googleapis.com/auth/contacts";
        }
    }

    /// <summary>
    /// A People API call: its path, verb and body; every property marked RequestParameter is
    /// registered so that the core library puts it into the URL.
    /// </summary>
    public abstract class PeopleServiceBaseRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string m_method;
        private readonly string m_path;
        private readonly object m_body;

        protected PeopleServiceBaseRequest(IClientService service, string method, string path, object body)
            : base(service)
        {
            m_method = method;
            m_path = path;
            m_body = body;
            InitParameters();
        }

        public override string MethodName { get { return m_path; } }
        public override string HttpMethod { get { return m_method; } }
        public override string RestPath { get { return m_path; } }

        protected override object GetBody()
        {
            return m_body;
        }

        protected override void InitParameters()
        {
            base.InitParameters();
            // Every public property that carries RequestParameter, inherited ones included,
            // becomes an optional query parameter; unlike the library, nothing is marked required
            // or checked against a pattern.
            foreach (System.Reflection.PropertyInfo pi in GetType().GetProperties())
            {
                foreach (RequestParameterAttribute a in pi.GetCustomAttributes(typeof(RequestParameterAttribute), true))
                {
                    if (!RequestParameters.ContainsKey(a.Name))
                    {
                        RequestParameters.Add(a.Name, new Parameter
                        {
                            Name = a.Name,
                            IsRequired = false,
                            ParameterType = "query"
                        });
                    }
                }
            }
        }
    }

    /// <summary>
    /// A call that reads persons back, so it takes personFields and sources.
    /// </summary>
    public abstract class PersonReadRequest<TResponse> : PeopleServiceBaseRequest<TResponse>
    {
        protected PersonReadRequest(IClientService service, string method, string path, object body)
            : base(service, method, path, body)
        {
        }

        /// <summary>
        /// Only the contact source exists here; the library's enum also lists the profile,
        /// domain-contact and other-contact sources.
        /// </summary>
        public enum SourcesEnum
        {
            [StringValue("READ_SOURCE_TYPE_CONTACT")]
            READSOURCETYPECONTACT
        }

        [RequestParameter("personFields", RequestParameterType.Query)]
        public virtual string PersonFields { get; set; }

        [RequestParameter("sources", RequestParameterType.Query)]
        public virtual Repeatable<SourcesEnum> Sources { get; set; }
    }

    public class PeopleResource
    {
        private readonly IClientService service;

        public PeopleResource(IClientService service)
        {
            this.service = service;
            Connections = new ConnectionsResource(service);
        }

        public ConnectionsResource Connections { get; private set; }

        public class ConnectionsResource
        {
            private readonly IClientService service;

            public ConnectionsResource(IClientService service)
            {
                this.service = service;
            }

            public virtual ListRequest List(string resourceName)
            {
                return new ListRequest(service, resourceName);
            }

            public class ListRequest : PersonReadRequest<ListConnectionsResponse>
            {
                /// <summary>
                /// The resource name goes into the path as it stands, where the library passes it
                /// as a path parameter checked against a pattern.
                /// </summary>
                public ListRequest(IClientService service, string resourceName)
                    : base(service, "GET", "v1/" + resourceName + "/connections", null)
                {
                }

                [RequestParameter("pageSize", RequestParameterType.Query)]
                public virtual int? PageSize { get; set; }

                [RequestParameter("pageToken", RequestParameterType.Query)]
                public virtual string PageToken { get; set; }

                [RequestParameter("requestSyncToken", RequestParameterType.Query)]
                public virtual bool? RequestSyncToken { get; set; }

                [RequestParameter("syncToken", RequestParameterType.Query)]
                public virtual string SyncToken { get; set; }
            }
        }

        /// <summary>
        /// Returns the generic PlainRequest, not the library's dedicated request class for this
        /// call.
        /// </summary>
        public virtual PlainRequest<BatchCreateContactsResponse> BatchCreateContacts(BatchCreateContactsRequest body)
        {
            return new PlainRequest<BatchCreateContactsResponse>(service, "POST", "v1/people:batchCreateContacts", body);
        }

        public virtual PlainRequest<BatchUpdateContactsResponse> BatchUpdateContacts(BatchUpdateContactsRequest body)
        {
            return new PlainRequest<BatchUpdateContactsResponse>(service, "POST", "v1/people:batchUpdateContacts", body);
        }

        public virtual PlainRequest<Empty> BatchDeleteContacts(BatchDeleteContactsRequest body)
        {
            return new PlainRequest<Empty>(service, "POST", "v1/people:batchDeleteContacts", body);
        }

        public virtual PlainRequest<UpdateContactPhotoResponse> UpdateContactPhoto(UpdateContactPhotoRequest body, string resourceName)
        {
            return new PlainRequest<UpdateContactPhotoResponse>(service, "PATCH", "v1/" + resourceName + ":updateContactPhoto", body);
        }

        /// <summary>
        /// PeopleResource has no method that builds this request or the next three, unlike the
        /// library's GetBatchGet, Get, UpdateContact and DeleteContactPhoto; callers construct them
        /// directly.
        /// </summary>
        public class GetBatchGetRequest : PersonReadRequest<GetPeopleResponse>
        {
            public GetBatchGetRequest(IClientService service)
                : base(service, "GET", "v1/people:batchGet", null)
            {
            }

            [RequestParameter("resourceNames", RequestParameterType.Query)]
            public virtual Repeatable<string> ResourceNames { get; set; }
        }

        public class GetRequest : PersonReadRequest<Person>
        {
            public GetRequest(IClientService service, string resourceName)
                : base(service, "GET", "v1/" + resourceName, null)
            {
            }
        }

        public class UpdateContactRequest : PersonReadRequest<Person>
        {
            public UpdateContactRequest(IClientService service, Person body, string resourceName)
                : base(service, "PATCH", "v1/" + resourceName + ":updateContact", body)
            {
            }

            [RequestParameter("updatePersonFields", RequestParameterType.Query)]
            public virtual string UpdatePersonFields { get; set; }
        }

        public class DeleteContactPhotoRequest : PersonReadRequest<DeleteContactPhotoResponse>
        {
            public DeleteContactPhotoRequest(IClientService service, string resourceName)
                : base(service, "DELETE", "v1/" + resourceName + ":deleteContactPhoto", null)
            {
            }
        }
    }

    public class ContactGroupsResource
    {
        private readonly IClientService service;

        public ContactGroupsResource(IClientService service)
        {
            this.service = service;
        }

        public virtual ListRequest List()
        {
            return new ListRequest(service);
        }

        public virtual PlainRequest<ContactGroup> Create(CreateContactGroupRequest body)
        {
            return new PlainRequest<ContactGroup>(service, "POST", "v1/contactGroups", body);
        }

        public virtual PlainRequest<Empty> Delete(string resourceName)
        {
            return new PlainRequest<Empty>(service, "DELETE", "v1/" + resourceName, null);
        }

        public class ListRequest : PeopleServiceBaseRequest<ListContactGroupsResponse>
        {
            public ListRequest(IClientService service)
                : base(service, "GET", "v1/contactGroups", null)
            {
            }

            [RequestParameter("pageSize", RequestParameterType.Query)]
            public virtual int? PageSize { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            [RequestParameter("syncToken", RequestParameterType.Query)]
            public virtual string SyncToken { get; set; }
        }
    }

    /// <summary>
    /// A call with no parameters of its own beyond its path and body.
    /// </summary>
    public class PlainRequest<TResponse> : PeopleServiceBaseRequest<TResponse>
    {
        public PlainRequest(IClientService service, string method, string path, object body)
            : base(service, method, path, body)
        {
        }
    }
}
