// Stand-in for the table classes of the Azure StorageClient 1.x library
// (Microsoft.WindowsAzure.StorageClient), which no registry serves. TableServiceContext is a real
// System.Data.Services.Client.DataServiceContext for queries and change tracking; the requests
// themselves are handed to Azure.Data.Tables.
using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Data.Services.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;

namespace Microsoft.WindowsAzure.StorageClient
{
    [DataServiceKey("PartitionKey", "RowKey")]
    public abstract class TableServiceEntity
    {
        public virtual string PartitionKey { get; set; }
        public virtual string RowKey { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class CloudTableClient
    {
        private readonly TableServiceClient _service;

        internal CloudTableClient(TableServiceClient service)
        {
            _service = service;
        }

        /// <summary>
        /// True only when this call created the table.
        /// </summary>
        public bool CreateTableIfNotExist(string tableName)
        {
            Response<TableItem> response = _service.CreateTableIfNotExists(tableName);
            return response != null && response.GetRawResponse().Status < 300;
        }

        /// <summary>
        /// True only when the table existed and this call deleted it.
        /// </summary>
        public bool DeleteTableIfExist(string tableName)
        {
            try
            {
                return _service.DeleteTable(tableName).Status < 300;
            }
            catch (RequestFailedException ex) when (ex.Status == 404)
            {
                return false;
            }
        }

        /// <summary>
        /// Table names are not case-sensitive in the service.
        /// </summary>
        public bool DoesTableExist(string tableName)
        {
            return _service.Query().Any(t => string.Equals(t.Name, tableName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<string> ListTables()
        {
            return ListTables(string.Empty);
        }

        public IEnumerable<string> ListTables(string prefix)
        {
            return _service.Query().Select(t => t.Name).Where(n => n.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        }

        public TableServiceContext GetDataServiceContext()
        {
            return new TableServiceContext(_service);
        }
    }

    public class TableServiceContext : DataServiceContext
    {
        private static readonly FieldInfo EntitySetNameField =
            typeof(EntityDescriptor).GetField("entitySetName", BindingFlags.NonPublic | BindingFlags.Instance);

        internal TableServiceContext(TableServiceClient service)
            : base(new Uri(service.Uri.AbsoluteUri.TrimEnd('/') + "/"))
        {
            Service = service;
        }

        internal TableServiceClient Service { get; private set; }

        public new void SaveChanges(SaveChangesOptions options)
        {
            var changes = Entities.Where(d => d.State == EntityStates.Added || d.State == EntityStates.Modified || d.State == EntityStates.Deleted).ToList();
            try
            {
                if ((options & SaveChangesOptions.Batch) == SaveChangesOptions.Batch)
                {
                    // StorageClient 1.x sends all batched changes as one request. This stub
                    // submits one transaction per table in turn, so one table's changes can be
                    // committed while a later table's transaction fails.
                    foreach (var table in changes.GroupBy(TableOf))
                    {
                        var actions = table.Select(d => ToAction(d, options)).ToList();
                        var responses = Service.GetTableClient(table.Key).SubmitTransaction(actions).Value;
                        int i = 0;
                        foreach (var descriptor in table)
                        {
                            Saved(descriptor, table.Key, responses[i++]);
                        }
                    }
                }
                else
                {
                    // With ContinueOnError every change is sent, and the first failure is thrown
                    // at the end; a failed change stays pending.
                    RequestFailedException failure = null;
                    foreach (var descriptor in changes)
                    {
                        try
                        {
                            Saved(descriptor, TableOf(descriptor), Send(descriptor, options));
                        }
                        catch (RequestFailedException ex) when ((options & SaveChangesOptions.ContinueOnError) == SaveChangesOptions.ContinueOnError)
                        {
                            failure = failure ?? ex;
                        }
                    }
                    if (failure != null) throw failure;
                }
            }
            catch (RequestFailedException ex)
            {
                throw new DataServiceRequestException(ex.Message, new DataServiceClientException(ex.Message, ex.Status), null);
            }
        }

        private Response Send(EntityDescriptor descriptor, SaveChangesOptions options)
        {
            TableClient table = Service.GetTableClient(TableOf(descriptor));
            TableEntity entity = ToTableEntity(descriptor.Entity);
            switch (descriptor.State)
            {
                case EntityStates.Added:
                    return table.AddEntity(entity);
                case EntityStates.Modified:
                    return table.UpdateEntity(entity, ETagOf(descriptor), UpdateModeOf(options));
                default:
                    return table.DeleteEntity(entity.PartitionKey, entity.RowKey, ETagOf(descriptor));
            }
        }

        private static TableTransactionAction ToAction(EntityDescriptor descriptor, SaveChangesOptions options)
        {
            TableEntity entity = ToTableEntity(descriptor.Entity);
            switch (descriptor.State)
            {
                case EntityStates.Added:
                    return new TableTransactionAction(TableTransactionActionType.Add, entity);
                case EntityStates.Modified:
                    return new TableTransactionAction(UpdateModeOf(options) == TableUpdateMode.Replace
                        ? TableTransactionActionType.UpdateReplace : TableTransactionActionType.UpdateMerge, entity, ETagOf(descriptor));
                default:
                    return new TableTransactionAction(TableTransactionActionType.Delete, entity, ETagOf(descriptor));
            }
        }

        private static TableUpdateMode UpdateModeOf(SaveChangesOptions options)
        {
            return (options & SaveChangesOptions.ReplaceOnUpdate) == SaveChangesOptions.ReplaceOnUpdate ? TableUpdateMode.Replace : TableUpdateMode.Merge;
        }

        private static ETag ETagOf(EntityDescriptor descriptor)
        {
            return string.IsNullOrEmpty(descriptor.ETag) ? ETag.All : new ETag(descriptor.ETag);
        }

        // After a save the entity is tracked as unchanged, with the service's new ETag.
        private void Saved(EntityDescriptor descriptor, string table, Response response)
        {
            object entity = descriptor.Entity;
            EntityStates state = descriptor.State;
            Detach(entity);
            if (state != EntityStates.Deleted)
            {
                AttachTo(table, entity, response.Headers.ETag.HasValue ? response.Headers.ETag.Value.ToString() : "*");
            }
        }

        private static string TableOf(EntityDescriptor descriptor)
        {
            string name = (string)EntitySetNameField.GetValue(descriptor);
            if (string.IsNullOrEmpty(name))
            {
                string link = (descriptor.EditLink ?? new Uri(descriptor.Identity)).AbsolutePath;
                name = link.Substring(link.LastIndexOf('/') + 1);
                name = name.Substring(0, name.IndexOf('('));
            }
            return name;
        }

        internal static TableEntity ToTableEntity(object entity)
        {
            var result = new TableEntity();
            foreach (PropertyInfo property in entity.GetType().GetProperties())
            {
                if (property.Name == "Timestamp" || !property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                object value = property.GetValue(entity, null);
                if (value is DateTime)
                {
                    DateTime date = (DateTime)value;
                    value = new DateTimeOffset(date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime());
                }
                if (value != null)
                {
                    result[property.Name] = value;
                }
            }
            return result;
        }
    }

    public class CloudTableQuery<TElement>
    {
        private static readonly Regex KeyPart = new Regex("(\\w+)=('(?:[^']|'')*'|[^,]*)");
        private readonly IQueryable<TElement> _query;

        internal CloudTableQuery(IQueryable<TElement> query)
        {
            _query = query;
        }

        /// <summary>
        /// Runs the query's own filter, projection and $top at the table service, reading every page.
        /// </summary>
        public IEnumerable<TElement> Execute()
        {
            var query = (DataServiceQuery)_query;
            var context = (TableServiceContext)query.Provider.GetType()
                .GetField("Context", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(query.Provider);

            Uri uri = query.RequestUri;
            string segment = Uri.UnescapeDataString(uri.AbsolutePath.Substring(uri.AbsolutePath.LastIndexOf('/') + 1));
            int parenthesis = segment.IndexOf('(');
            string table = parenthesis < 0 ? segment : segment.Substring(0, parenthesis);
            var filters = new List<string>();
            if (parenthesis >= 0 && segment.Length > parenthesis + 2)
            {
                filters.Add(string.Join(" and ", KeyPart.Matches(segment.Substring(parenthesis + 1, segment.Length - parenthesis - 2))
                    .Cast<Match>().Select(m => m.Groups[1].Value + " eq " + m.Groups[2].Value)));
            }
            var options = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p.Length > 1 ? p[1].Replace('+', ' ') : string.Empty));
            string value;
            if (options.TryGetValue("$filter", out value))
            {
                filters.Add(value);
            }
            IEnumerable<string> select = options.TryGetValue("$select", out value) ? value.Split(',') : null;
            int? top = options.TryGetValue("$top", out value) ? int.Parse(value, CultureInfo.InvariantCulture) : (int?)null;

            List<TableEntity> rows;
            try
            {
                IEnumerable<TableEntity> found = context.Service.GetTableClient(table)
                    .Query<TableEntity>(filters.Count == 0 ? null : string.Join(" and ", filters.Select(f => "(" + f + ")")), top, select);
                rows = (top.HasValue ? found.Take(top.Value) : found).ToList();
            }
            catch (RequestFailedException ex) when (ex.Status == 404 && context.IgnoreResourceNotFoundException)
            {
                rows = new List<TableEntity>();
            }

            return rows.Select(row => Track(context, table, row, Materialize(row))).ToList();
        }

        private static TElement Track(TableServiceContext context, string table, TableEntity row, TElement item)
        {
            var entity = item as TableServiceEntity;
            if (entity == null || context.MergeOption == MergeOption.NoTracking)
            {
                return item;
            }
            EntityDescriptor tracked = context.Entities.FirstOrDefault(d => d.Entity.GetType() == entity.GetType()
                && ((TableServiceEntity)d.Entity).PartitionKey == entity.PartitionKey && ((TableServiceEntity)d.Entity).RowKey == entity.RowKey);
            if (tracked == null)
            {
                context.AttachTo(table, entity, row.ETag.ToString());
                return item;
            }
            if (context.MergeOption == MergeOption.OverwriteChanges
                || (context.MergeOption == MergeOption.PreserveChanges && tracked.State == EntityStates.Unchanged))
            {
                foreach (PropertyInfo property in entity.GetType().GetProperties().Where(p => p.CanRead && p.CanWrite))
                {
                    property.SetValue(tracked.Entity, property.GetValue(entity, null), null);
                }
                // The fresh row's ETag comes with its values.
                context.Detach(tracked.Entity);
                context.AttachTo(table, tracked.Entity, row.ETag.ToString());
            }
            return (TElement)tracked.Entity;
        }

        private static TElement Materialize(TableEntity row)
        {
            Type type = typeof(TElement);
            ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
            {
                // A projection, such as an anonymous type: its constructor takes the selected values.
                constructor = type.GetConstructors()[0];
                return (TElement)constructor.Invoke(constructor.GetParameters().Select(p => ValueOf(row, p.Name, p.ParameterType)).ToArray());
            }
            object item = constructor.Invoke(null);
            foreach (PropertyInfo property in type.GetProperties().Where(p => p.CanWrite && row.ContainsKey(p.Name)))
            {
                property.SetValue(item, ValueOf(row, property.Name, property.PropertyType), null);
            }
            return (TElement)item;
        }

        private static object ValueOf(TableEntity row, string name, Type type)
        {
            object value;
            row.TryGetValue(name, out value);
            if (value == null)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value is DateTimeOffset && type == typeof(DateTime))
            {
                return ((DateTimeOffset)value).UtcDateTime;
            }
            return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public static class TableServiceExtensionMethods
    {
        public static CloudTableQuery<TElement> AsTableServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            return new CloudTableQuery<TElement>(query);
        }
    }
}
