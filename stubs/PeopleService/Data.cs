// Stand-in for the data classes of the Google.Apis.PeopleService.v1 client library: the members
// that HABGSync's GoogleServer reads and writes, under the People API's JSON field names.
using System;
using System.Collections.Generic;
using System.Globalization;
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.PeopleService.v1.Data
{
    public class Schema : IDirectResponseSchema
    {
        [JsonProperty("etag")]
        public virtual string ETag { get; set; }
    }

    public class Empty : Schema
    {
    }

    /// <summary>
    /// Only the fields listed here are read from a response; Json.NET skips any other People API
    /// field, such as birthdays, unlike the library's Person, which has a property for each.
    /// </summary>
    public class Person : Schema
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("metadata")] public virtual PersonMetadata Metadata { get; set; }
        [JsonProperty("names")] public virtual IList<Name> Names { get; set; }
        [JsonProperty("emailAddresses")] public virtual IList<EmailAddress> EmailAddresses { get; set; }
        [JsonProperty("urls")] public virtual IList<Url> Urls { get; set; }
        [JsonProperty("addresses")] public virtual IList<Address> Addresses { get; set; }
        [JsonProperty("phoneNumbers")] public virtual IList<PhoneNumber> PhoneNumbers { get; set; }
        [JsonProperty("biographies")] public virtual IList<Biography> Biographies { get; set; }
        [JsonProperty("memberships")] public virtual IList<Membership> Memberships { get; set; }
        [JsonProperty("imClients")] public virtual IList<ImClient> ImClients { get; set; }
        [JsonProperty("organizations")] public virtual IList<Organization> Organizations { get; set; }
        [JsonProperty("photos")] public virtual IList<Photo> Photos { get; set; }
        [JsonProperty("clientData")] public virtual IList<ClientData> ClientData { get; set; }
    }

    public class PersonMetadata
    {
        [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
        [JsonProperty("sources")] public virtual IList<Source> Sources { get; set; }
    }

    public class Source
    {
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("updateTime")] public virtual string UpdateTimeRaw { get; set; }

        /// <summary>
        /// Read-only in this stub, unlike the library's property, which can also be set and then
        /// writes UpdateTimeRaw; here it only parses the raw text.
        /// </summary>
        [JsonIgnore]
        public virtual DateTimeOffset? UpdateTimeDateTimeOffset
        {
            get
            {
                DateTimeOffset t;
                // AssumeUniversal reads text without an offset as UTC; null or unparseable text
                // yields null.
                if (UpdateTimeRaw != null && DateTimeOffset.TryParse(UpdateTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t))
                {
                    return t;
                }
                return null;
            }
        }
    }

    public class FieldMetadata
    {
        [JsonProperty("primary")] public virtual bool? Primary { get; set; }
    }

    public class Name
    {
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        [JsonProperty("familyName")] public virtual string FamilyName { get; set; }
        [JsonProperty("givenName")] public virtual string GivenName { get; set; }
        [JsonProperty("middleName")] public virtual string MiddleName { get; set; }
        [JsonProperty("honorificPrefix")] public virtual string HonorificPrefix { get; set; }
        [JsonProperty("honorificSuffix")] public virtual string HonorificSuffix { get; set; }
    }

    public class EmailAddress
    {
        /// <summary>
        /// Primary is the only metadata flag kept here; the library's FieldMetadata also carries
        /// source and verified, which this stub drops.
        /// </summary>
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Url
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class PhoneNumber
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Address
    {
        [JsonProperty("metadata")] public virtual FieldMetadata Metadata { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("formattedValue")] public virtual string FormattedValue { get; set; }
        [JsonProperty("streetAddress")] public virtual string StreetAddress { get; set; }
        [JsonProperty("city")] public virtual string City { get; set; }
        [JsonProperty("region")] public virtual string Region { get; set; }
        [JsonProperty("postalCode")] public virtual string PostalCode { get; set; }
        [JsonProperty("country")] public virtual string Country { get; set; }
    }

    public class Biography
    {
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Membership
    {
        [JsonProperty("contactGroupMembership")] public virtual ContactGroupMembership ContactGroupMembership { get; set; }
    }

    public class ContactGroupMembership
    {
        [JsonProperty("contactGroupResourceName")] public virtual string ContactGroupResourceName { get; set; }
    }

    public class ImClient
    {
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("protocol")] public virtual string Protocol { get; set; }
        [JsonProperty("username")] public virtual string Username { get; set; }
    }

    public class Organization
    {
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("department")] public virtual string Department { get; set; }
    }

    public class Photo
    {
        [JsonProperty("url")] public virtual string Url { get; set; }
        [JsonProperty("default")] public virtual bool? Default__ { get; set; }
    }

    public class ClientData
    {
        [JsonProperty("key")] public virtual string Key { get; set; }
        [JsonProperty("value")] public virtual string Value { get; set; }
    }

    public class Status
    {
        [JsonProperty("code")] public virtual int? Code { get; set; }
        [JsonProperty("message")] public virtual string Message { get; set; }
    }

    public class PersonResponse
    {
        [JsonProperty("person")] public virtual Person Person { get; set; }
        [JsonProperty("requestedResourceName")] public virtual string RequestedResourceName { get; set; }
        [JsonProperty("status")] public virtual Status Status { get; set; }
    }

    public class ListConnectionsResponse : Schema
    {
        [JsonProperty("connections")] public virtual IList<Person> Connections { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
        [JsonProperty("totalItems")] public virtual int? TotalItems { get; set; }
    }

    public class ContactToCreate
    {
        [JsonProperty("contactPerson")] public virtual Person ContactPerson { get; set; }
    }

    public class BatchCreateContactsRequest
    {
        [JsonProperty("contacts")] public virtual IList<ContactToCreate> Contacts { get; set; }
        [JsonProperty("readMask")] public virtual string ReadMask { get; set; }
        [JsonProperty("sources")] public virtual IList<string> Sources { get; set; }
    }

    public class BatchCreateContactsResponse : Schema
    {
        [JsonProperty("createdPeople")] public virtual IList<PersonResponse> CreatedPeople { get; set; }
    }

    public class BatchUpdateContactsRequest
    {
        [JsonProperty("contacts")] public virtual IDictionary<string, Person> Contacts { get; set; }
        [JsonProperty("updateMask")] public virtual string UpdateMask { get; set; }
        [JsonProperty("readMask")] public virtual string ReadMask { get; set; }
        [JsonProperty("sources")] public virtual IList<string> Sources { get; set; }
    }

    public class BatchUpdateContactsResponse : Schema
    {
        [JsonProperty("updateResult")] public virtual IDictionary<string, PersonResponse> UpdateResult { get; set; }
    }

    public class BatchDeleteContactsRequest
    {
        [JsonProperty("resourceNames")] public virtual IList<string> ResourceNames { get; set; }
    }

    public class GetPeopleResponse : Schema
    {
        [JsonProperty("responses")] public virtual IList<PersonResponse> Responses { get; set; }
    }

    public class UpdateContactPhotoRequest
    {
        [JsonProperty("photoBytes")] public virtual string PhotoBytes { get; set; }
        [JsonProperty("personFields")] public virtual string PersonFields { get; set; }
        [JsonProperty("sources")] public virtual IList<string> Sources { get; set; }
    }

    public class UpdateContactPhotoResponse : Schema
    {
        [JsonProperty("person")] public virtual Person Person { get; set; }
    }

    public class DeleteContactPhotoResponse : Schema
    {
        [JsonProperty("person")] public virtual Person Person { get; set; }
    }

    public class ContactGroup : Schema
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("name")] public virtual string Name { get; set; }
        [JsonProperty("groupType")] public virtual string GroupType { get; set; }
    }

    public class CreateContactGroupRequest
    {
        [JsonProperty("contactGroup")] public virtual ContactGroup ContactGroup { get; set; }
    }

    public class ListContactGroupsResponse : Schema
    {
        [JsonProperty("contactGroups")] public virtual IList<ContactGroup> ContactGroups { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }
}
