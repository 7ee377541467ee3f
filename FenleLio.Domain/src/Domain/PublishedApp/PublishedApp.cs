/*
 * Plain data holder for a published app: pooled resource id, name, pooled group name and icon
 * bytes.
 */
using Common.Domain;
using System;
namespace Domain.PublishedApp
{
    public class PublishedApp : IAggregateRoot
    {
        public Guid PooledResourceId { get; set; }

        public string Name { get; set; }
        public string PooledGroupName { get; set; }
        public byte[] Icon { get; set; }
    }



}
