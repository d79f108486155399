/*
 * An in-memory organization service that the tests pass to a CRM connection. The constructor seeds
 * one configuration record whose value is the given flag. RetrieveMultiple reads from Records,
 * while Create and Update only add to the Created and Updated lists, so tests can check what was
 * written after driving the program. Execute answers every request with a WhoAmI response, and the
 * remaining operations throw NotSupportedException.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerPhone.Tests
{
    /// <summary>
    /// An organization service in memory: answers WhoAmI, returns the records of the queried
    /// entity, and keeps what is created and updated.
    /// </summary>
    public class FakeOrganizationService : IOrganizationService
    {
        /// <summary>
        /// A fixed value for each instance, returned by every Execute call; tests compare an
        /// activity's "to" party against it.
        /// </summary>
        public readonly Guid UserId = Guid.NewGuid();
        public readonly List<Entity> Records = new List<Entity>();
        /// <summary>
        /// Created entities are not added to Records, so later queries never return them.
        /// </summary>
        public readonly List<Entity> Created = new List<Entity>();
        public readonly List<Entity> Updated = new List<Entity>();

        public FakeOrganizationService(string logIncomingPhoneCall)
        {
            Entity config = new Entity("pocall_powerphoneconfiguration");
            config["pocall_name"] = "LogIncomingPhoneCall";
            config["pocall_value"] = logIncomingPhoneCall;
            Records.Add(config);
        }

        public Guid Create(Entity entity)
        {
            // The Id is set on the caller's own entity object, so the entity kept in Created and
            // the returned Guid agree.
            entity.Id = Guid.NewGuid();
            Created.Add(entity);
            return entity.Id;
        }

        public void Update(Entity entity)
        {
            Updated.Add(entity);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Any query that is not a QueryExpression fails this cast. Only the entity name is
            // used: criteria and columns are ignored, so every configuration query gets the single
            // seeded record.
            string entityName = ((QueryExpression)query).EntityName;
            return new EntityCollection(Records.Where(r => r.LogicalName == entityName).ToList());
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // The request type is not checked, so any request gets this WhoAmI result.
            WhoAmIResponse response = new WhoAmIResponse();
            response.Results["UserId"] = UserId;
            return response;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            throw new NotSupportedException();
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException();
        }
    }
}
