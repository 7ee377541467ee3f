/*
 * Published app entry as the assigned-apps endpoint returns it: JSON "appName" fills Name, "name"
 * fills PooledGroupName, and Icon arrives Base64-encoded and is decoded to bytes.
 */
using Application.Apps.Models;
using Application.Converters;
using Newtonsoft.Json;
using System;

namespace Application.PublishedApps.Models
{
    public class PublishedAppDto
    {
        [JsonProperty("appName")]
        public virtual string Name { get; set; }
        [JsonProperty("name")]
        public virtual string PooledGroupName { get; set; }
        public Guid ResourceId { get; set; }
        [JsonConverter(typeof(Base64Converter))]
        public byte[] Icon { get; set; }
    }
}
