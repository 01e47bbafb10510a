/*
 * Leaves empty collection properties out of camel-cased JSON. Each property is built by the base
 * resolver, and a skip test is then added for any non-string enumerable whose default-value
 * handling includes Ignore.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using LanraTec.Common.Encryption;
using LanraTec.Common.Status;
using LanraTec.Models.Patients;
using LanraTec.Models.Reports;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;

namespace LanraTec.Common.Services
{
    public class GraphContractResolver : Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);

            // A property with no DefaultValueHandling of its own counts as Ignore. Strings are
            // excluded because string implements IEnumerable and would otherwise be treated as a
            // character collection.
            if ((property.DefaultValueHandling ?? DefaultValueHandling.Ignore).HasFlag(DefaultValueHandling.Ignore) && !typeof(string).IsAssignableFrom(property.PropertyType) &&
                typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
            {
                // Do not serialize empty collections
                var newShouldSerialize = new Predicate<object>(obj =>
                {
                    var collection = property.ValueProvider.GetValue(obj) as ICollection;
                    // A null value, or an enumerable that is not an ICollection, still serializes.
                    // Only a collection with Count 0 is skipped.
                    return collection == null || collection.Count > 0;
                });
                var oldShouldSerialize = property.ShouldSerialize;
                // An existing ShouldSerialize is kept and combined with the empty check, so both
                // must pass.
                property.ShouldSerialize = oldShouldSerialize != null ? o => oldShouldSerialize(o) && newShouldSerialize(o) : newShouldSerialize;
            }

            return property;
        }

    }
}
