/*
 * Customer-wide published app entry that reuses the base DTO but rebinds its JSON keys: "name" now
 * fills Name and "resourceName" fills PooledGroupName, with activity, domain and group and user
 * counts added.
 */
using Application.PublishedApps.Models;
using Newtonsoft.Json;

namespace Application.Apps.Models
{
    public class CustomerPublishedAppDto : PublishedAppDto
    {
        [JsonProperty("name")]
        public override string Name { get; set; }

        [JsonProperty("resourceName")]
        public override string PooledGroupName { get; set; }

        public bool IsActive { get; set; }
        [JsonProperty("domain")]
        public string DomainName { get; set; }
        public int NumberOfGroups { get; set; }
        public int NumberOfUsers { get; set; }
    }
}
