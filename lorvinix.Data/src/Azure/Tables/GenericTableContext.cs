using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Data.Services.Client;
using System.Linq.Expressions;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Data.Common;


namespace lorvinix.Data.Azure.Tables
{
    /// <summary>
    /// Wraps one table service context for one entity set; each add, update or delete is saved
    /// straight away, and ChangesSaved is raised after every save.
    /// </summary>
    public class GenericTableContext<T> where T : TableServiceEntity
    {

        #region Private variables

        Type _entityType;
        string _entitySetName;
        PropertyInfo[] _entityProperties;
        ConstructorInfo _entityConstructor;
        int _batchSize;
        TableServiceContext _context;
        /// <summary>
        /// One instance is reused for every save and is overwritten by the next operation, so
        /// handlers should copy its values rather than keep the object.
        /// </summary>
        GenericTableContextOperationEventArgs _currentOperationEventArgs;

        #endregion

        #region Public properties

        /// <summary>
        /// Gets the name of the entity set.
        /// </summary>
        /// <value>The name of the entity set.</value>
        public string EntitySetName { get { return _entitySetName; } }

        /// <summary>
        /// Gets entities (tableservice db rows) in the specified table.
        /// </summary>
        /// <value>The entities query.</value>
        public DataServiceQuery<T> Entities
        {
            get
            {
                // Builds a new, unexecuted query each time it is read, so every caller can add its
                // own filters.
                return _context.CreateQuery<T>(_entitySetName);
            }
        }

        /// <summary>
        /// Gets the table service context that is wrapped.
        /// </summary>
        /// <value>The context.</value>
        public TableServiceContext Context
        {
            get
            {
                return _context;
            }
        }

        /// <summary>
        /// Gets or sets the number of entities that are applied per batch operation.
        /// </summary>
        /// <value>The number of entities that are applied per batch operation.</value>
        public int BatchSize
        {
            get
            {
                return _batchSize;
            }
            set
            {
                _batchSize = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericTableContext&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="account">>The storage account to be used.</param>
        public GenericTableContext(CloudStorageAccount account)
            : this(account, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericTableContext&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="account">>The storage account to be used.</param>
        /// <param name="entitySetName">Name of the entity set.</param>
        public GenericTableContext(CloudStorageAccount account, string entitySetName)
        {
            // If no set name is given, the table name falls back to the entity's type name.
            _entityType = typeof(T);
            if (string.IsNullOrWhiteSpace(entitySetName))
            {
                entitySetName = _entityType.Name;
            }
            _entitySetName = entitySetName;
            // Public properties are cached once so UpdateOperation can copy every value onto the
            // loaded entity without reflecting again.
            _entityProperties = _entityType.GetProperties();
            // This is null if T has no public parameterless constructor, and
            // CreateInstanceOfEntity then fails.
            _entityConstructor = _entityType.GetConstructor(new Type[] { });

            _batchSize = 100;
            _context = account.CreateCloudTableClient().GetDataServiceContext();
            // A query for a missing key gives an empty result instead of an exception, which Get
            // and Exists depend on.
            _context.IgnoreResourceNotFoundException = true;
            // Updates replace the whole stored entity rather than merging, so properties that are
            // null or default on the sent object overwrite the stored values.
            _context.SaveChangesDefaultOptions = SaveChangesOptions.ReplaceOnUpdate;
            // Entities already tracked keep their pending local changes when the same rows are
            // loaded again.
            _context.MergeOption = MergeOption.PreserveChanges;
            _context.ResolveType = ResolveType;
            _context.ResolveName = ResolveName;
            _currentOperationEventArgs = new GenericTableContextOperationEventArgs();
        }

        #endregion

        #region Table operations

        #region Events

        /// <summary>
        /// Occurs when changes are saved.
        /// </summary>
        public event EventHandler<GenericTableContextOperationEventArgs> ChangesSaved;

        #endregion

        #region Modification operations

        /// <summary>
        /// Adds the specified entity to the table service.
        /// </summary>
        /// <param name="entity">The entity that is to be added.</param>
        public void Add(T entity)
        {
            ApplyOperation(entity, new ContextOperation(AddOperation));
        }

        /// <summary>
        /// Adds in batch the specified entities to the table service.
        /// </summary>
        /// <param name="entities">The entities.</param>
        public void AddInBatch(IEnumerable<T> entities)
        {
            ApplyOperationInBatch(entities.ToList(), new ContextOperation(AddOperation));
        }

        /// <summary>
        /// Gets the entity that matches the specidied partition and row keys.
        /// </summary>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <returns>The entity that matches the key values.</returns>
        public T Get(string partitionKey, string rowKey)
        {
            // Both keys are in the filter, so the service returns at most one row.
            var entities = from entity in Entities
                           where
                                entity.PartitionKey == partitionKey &&
                                entity.RowKey == rowKey
                           select entity;

            return Get(entities).FirstOrDefault();
        }

        /// <summary>
        /// Gets the specified query from the datastore.
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public IEnumerable<TResult> Get<TResult>(IQueryable<TResult> query)
        {
            return ExecuteQuery(query);
        }


        /// <summary>
        /// Gets the first item in the specified query.
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public TResult GetFirst<TResult>(IQueryable<TResult> query)
        {
            return ExecuteQuery(query).FirstOrDefault();
        }

        /// <summary>
        /// Gets the single item of the specified query.
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public TResult GetSingle<TResult>(IQueryable<TResult> query)
        {
            return ExecuteQuery(query).SingleOrDefault();
        }


        /// <summary>
        /// Gets entities that match the specified the partition key.
        /// </summary>
        /// <param name="partitionKey">The partition key.</param>
        public IEnumerable<T> GetByPartitionKey(string partitionKey)
        {
            var entities = from entity in Entities
                           where
                                entity.PartitionKey == partitionKey

                           select entity;

            return Get(entities);
        }

        /// <summary>
        /// Gets the all entities for the specified table.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<T> GetAll()
        {
            return Get(Entities);
        }

        private IEnumerable<TResult> ExecuteQuery<TResult>(IQueryable<TResult> query)
        {
            // AsTableServiceQuery makes Execute follow continuation tokens, so a result past one
            // page is still read in full.
            return query.AsTableServiceQuery().Execute();
        }

        /// <summary>
        /// Updates the specified entity in the datastore - assumes entity exists.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public void Update(T entity)
        {
            Update(entity, false);
        }

        /// <summary>
        /// Updates the specified entity in the datastore.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="skipExistenceCheck">if set to <c>true</c> [skip check for existsing entity].</param>
        public void Update(T entity, bool skipExistenceCheck)
        {
            ApplyOperation(entity, new ContextOperation(UpdateOperation), skipExistenceCheck);
        }


        /// <summary>
        /// Deletes the entity that matches the specified partition and row keys.
        /// </summary>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        public void Delete(string partitionKey, string rowKey)
        {
            Delete(CreateInstanceOfEntity(partitionKey, rowKey));
        }

        /// <summary>
        /// Deletes the specified entity in the datastore.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public void Delete(T entity)
        {
            ApplyOperation(entity, new ContextOperation(DeleteOperation), true);
        }

        /// <summary>
        /// Deletes the entities matching the specified the query.
        /// </summary>
        /// <param name="query">The query.</param>
        public void DeleteInBatch(IQueryable<T> query)
        {
            // Only the keys are fetched, because a delete needs just the partition and row key,
            // and a bare entity is built from them.
            var entities = query.Select(en => new { en.PartitionKey, en.RowKey });
            var results = ExecuteQuery(entities);

            List<T> listOfEntitiesToDelete = new List<T>();
            foreach (var r in results)
            {
                listOfEntitiesToDelete.Add(CreateInstanceOfEntity(r.PartitionKey, r.RowKey));
            }

            DeleteInBatch(listOfEntitiesToDelete);
        }


        /// <summary>
        /// Deletes the list of entities applied.
        /// </summary>
        /// <param name="entities">The list of entities that are to be deleted.</param>
        public void DeleteInBatch(List<T> entities)
        {
            ApplyOperationInBatch(entities, new ContextOperation(DeleteOperation), true);
        }

        /// <summary>
        /// Deletes all items in the table.
        /// </summary>
        public void DeleteAll()
        {
            // Every row is enumerated and deleted in per-partition batches, so the work grows with
            // the size of the table.
            DeleteInBatch(Entities);
        }

        /// <summary>
        /// Counts all items in the table.
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            return Count(Entities);
        }

        /// <summary>
        /// Counts items using the specified query.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <returns></returns>
        public int Count(IQueryable<T> query)
        {
            // Counting means reading every matching key on the client, so the cost grows with the
            // number of matches; it only projects the partition key to keep each row small.
            var entities = query.Select(e => new { e.PartitionKey });
            return ExecuteQuery(entities).ToList().Count();
        }

        /// <summary>
        /// Indicates whether the specified row and partition keys have any matches.
        /// </summary>
        /// <param name="partitionKey">The partition key.</param>
        /// <param name="rowKey">The row key.</param>
        /// <returns>true if an entity that matches the specified keys is found; otherwise, false.</returns>
        public bool Exists(string partitionKey, string rowKey)
        {
            var entities = from entity in Entities
                           where
                                entity.PartitionKey == partitionKey &&
                                entity.RowKey == rowKey
                           select entity;

            return Exists(entities);
        }

        /// <summary>
        /// Indicates whether elements of the specified query have any matches.
        /// </summary>
        /// <param name="query">The query that contains the elements to find a match for.</param>
        /// <returns>true if the query contains any matches; otherwise, false.</returns>
        public bool Exists(IQueryable<T> query)
        {
            // Reads every match in order to count them; it does not stop at the first one.
            return Count(query) > 0;
        }

        #endregion

        #endregion

        #region Helper methods

        private string ResolveName(Type type)
        {
            return _entitySetName;
        }

        private Type ResolveType(string entitySetName)
        {
            return _entityType;
        }


        /// <summary>
        /// Null and '%' in either key are rejected before the entity reaches the context. A null
        /// PartitionKey or RowKey throws a NullReferenceException here.
        /// </summary>
        private void ValidateEntity(T entity)
        {
            if (entity == null)
            {
                throw new Exception(string.Format("No [{0}] entity specified.", _entitySetName));
            }

            string errorText = "%";
            if (entity.PartitionKey.Contains(errorText))
            {
                throw new Exception(string.Format("[{0}] entity's Partition Key cannot contain the symbol: {1}", _entitySetName, errorText));
            }

            if (entity.RowKey.Contains(errorText))
            {
                throw new Exception(string.Format("[{0}] entity's Row Key cannot contain the symbol: {1}", _entitySetName, errorText));
            }
        }


        private void SaveChanges(bool skipConsistency)
        {
            SaveChanges(_context.SaveChangesDefaultOptions, skipConsistency);
        }


        /// <summary>
        /// When skipExistenceCheck is true, a 404 from the service counts as success, for example
        /// when deleting a row that is already gone. The event is raised and pending entries are
        /// detached even if the save throws.
        /// </summary>
        private void SaveChanges(SaveChangesOptions options, bool skipExistenceCheck)
        {
            if (skipExistenceCheck)
            {
                try
                {
                    _context.SaveChanges(options);
                }
                catch (DataServiceRequestException ex)
                {
                    if (IsNotFound(ex))
                    {
                        // Ignore not found exception. The service undoes a failed batch as a
                        // whole, so its changes are sent again one by one.
                        if ((options & SaveChangesOptions.Batch) == SaveChangesOptions.Batch)
                        {
                            SaveChangesIgnoringNotFound();
                        }
                    }
                    else
                    {
                        // If not a not found exception then re-throw.
                        throw;
                    }
                }
                finally
                {
                    RaiseChangesSaved();
                    ClearPendingEntities();
                }

            }
            else
            {
                try
                {
                    _context.SaveChanges(options);
                    RaiseChangesSaved();
                }
                finally
                {
                    ClearPendingEntities();
                }
            }
        }

        private void SaveChangesIgnoringNotFound()
        {
            try
            {
                _context.SaveChanges(SaveChangesOptions.ContinueOnError);
            }
            catch (DataServiceRequestException ex)
            {
                if (!IsNotFound(ex))
                {
                    throw;
                }
            }
        }

        private static bool IsNotFound(DataServiceRequestException ex)
        {
            var dataException = ex.InnerException as DataServiceClientException;
            return dataException != null && dataException.StatusCode == 404;
        }

        private void ClearPendingEntities()
        {
            // Entries still pending after a save, deleted or failed, would be sent again on the
            // next save.
            var toDelete = _context.Entities.Where(en => en.State != EntityStates.Unchanged);

            //Sometimes a deleted entity still stays in the context. This will prevent
            //it from being deleted in the next save changes operation.
            foreach (var en in toDelete)
            {
                _context.Detach(en.Entity);
            }
        }

        private void ApplyOperation(T entity, ContextOperation operation)
        {
            ApplyOperation(entity, operation, false);
        }

        private void ApplyOperation(T entity, ContextOperation operation, bool skipExistenceCheck)
        {
            operation(entity, skipExistenceCheck);

            // A single operation always reports 1 of 1, whether or not the save succeeds.
            _currentOperationEventArgs.TotalEntities = 1;
            _currentOperationEventArgs.EntitiesSaved = 1;
            SaveChanges(skipExistenceCheck);
        }

        private void ApplyOperationInBatch(List<T> entities, ContextOperation operation)
        {
            ApplyOperationInBatch(entities, operation, false);
        }

        private void ApplyOperationInBatch(List<T> entities, ContextOperation operation, bool skipExistenceCheck)
        {
            if (entities == null)
            {
                return;
            }

            _currentOperationEventArgs.TotalEntities = entities.Count;
            _currentOperationEventArgs.EntitiesSaved = 0;

            // A batch may only hold entities from one partition, so each group is saved on its
            // own.
            var entitiesGroupedByPartitionKey = entities.GroupBy(en => en.PartitionKey);

            foreach (var partitionGroup in entitiesGroupedByPartitionKey)
            {
                var count = 0;

                foreach (var entity in partitionGroup)
                {
                    try
                    {
                        operation(entity, skipExistenceCheck);
                    }
                    catch
                    {
                        // The entities of this batch already handed to the context are dropped.
                        ClearPendingEntities();
                        throw;
                    }
                    count++;

                    //Save in batch; once it reaches batchsize
                    if (count == BatchSize)
                    {
                        // EntitiesSaved is raised before the save, so handlers see the running
                        // total that includes this batch.
                        _currentOperationEventArgs.EntitiesSaved += count;
                        SaveChanges(SaveChangesOptions.Batch, skipExistenceCheck);
                        count = 0;
                    }
                }

                //Save the remainder
                if (count > 0)
                {
                    _currentOperationEventArgs.EntitiesSaved += count;
                    SaveChanges(SaveChangesOptions.Batch, skipExistenceCheck);
                }
            }
        }


        private delegate void ContextOperation(T entity, bool skipExistenceCheck);


        private void AddOperation(T entity, bool skipExistenceCheck)
        {
            _currentOperationEventArgs.OperationName = GenericTableContextOperationName.Add;
            ValidateEntity(entity);
            _context.AddObject(_entitySetName, entity);
        }

        private void UpdateOperation(T entity, bool skipExistenceCheck)
        {
            _currentOperationEventArgs.OperationName = GenericTableContextOperationName.Update;
            ValidateEntity(entity);

            T contextEntity = default(T);

            if (skipExistenceCheck)
            {
                DetachEntityIfExists(entity);
                // The "*" ETag skips the concurrency check, so the stored row is overwritten
                // whatever its current version.
                _context.AttachTo(_entitySetName, entity, "*");
                contextEntity = entity;
            }
            else
            {
                T foundEntity = GetEntityInContext(entity, false);
                if (foundEntity != null)
                {
                    contextEntity = entity;
                }
                else
                {

                    var partitionKey = entity.PartitionKey;
                    var rowKey = entity.RowKey;


                    // Fetches the stored row so the tracked object can receive the new values;
                    // this adds a read before the write.
                    contextEntity = Get(partitionKey, rowKey);

                    if (contextEntity == null)
                    {
                        throw new Exception(string.Format("The entity [{0}](PartitionKey='{1}', RowKey='{2}') doesn't exist.", _entitySetName, partitionKey, rowKey));
                    }


                    PropertyInfo property = null;
                    int propertiesCount = _entityProperties.Length;

                    // Copies every public property, including keys and Timestamp, from the given
                    // entity onto the tracked one.
                    for (int i = propertiesCount - 1; i >= 0; i--)
                    {
                        property = _entityProperties[i];
                        property.SetValue(contextEntity, property.GetValue(entity, null), null);
                    }
                }
            }

            _context.UpdateObject(contextEntity);
        }

        private void DeleteOperation(T entity, bool skipExistenceCheck)
        {
            _currentOperationEventArgs.OperationName = GenericTableContextOperationName.Delete;

            if (entity == null)
            {
                return;
            }

            DetachEntityIfExists(entity);

            //Do not check if the entity exists in the context when deleting it.
            //Doing so retrieves the count results and is subject to eventual consitency.
            //Also, manually attaching it to the context prevents another
            //additional [GET] restclient call.
            //Restclient only allows one context per table per call.
            _context.AttachTo(_entitySetName, entity, "*");
            _context.DeleteObject(entity);
        }

        private T CreateInstanceOfEntity(string partitionKey, string rowKey)
        {
            // Builds an entity that holds only its keys, which is enough for delete and needs no
            // read.
            var entity = (T)_entityConstructor.Invoke(new object[] { });
            entity.PartitionKey = partitionKey;
            entity.RowKey = rowKey;
            return entity;
        }

        private void DetachEntityIfExists(T entity)
        {
            T foundEntity = GetEntityInContext(entity, true);
            if (foundEntity != null)
            {
                _context.Detach(foundEntity);
            }
        }

        private bool ContextContainsEntity(T entity)
        {
            return GetEntityInContext(entity, false) != null;
        }

        private T GetEntityInContext(T entity, bool findByKeys)
        {
            // An object the context already tracks is found by reference first; a key match over
            // all tracked entries is tried only when findByKeys is true.
            EntityDescriptor lEntity = _context.GetEntityDescriptor(entity);

            //First try to find it using the specifie object identity
            if (lEntity != null)
            {
                return entity;
            }


            //Otherwise try to find it by checking the partition key and row key matches
            if (!findByKeys)
            {
                return null;
            }

            foreach (EntityDescriptor ed in _context.Entities)
            {
                T att = (T)ed.Entity;
                if (att.PartitionKey == entity.PartitionKey && att.RowKey == entity.RowKey)
                {
                    return att;
                }
            }

            return null;
        }

        #endregion

        #region Events Helper Methods

        private void RaiseChangesSaved()
        {
            if (_currentOperationEventArgs == null)
            {
                _currentOperationEventArgs = new GenericTableContextOperationEventArgs();
            }
            OnChangesSaved(_currentOperationEventArgs);
        }

        protected virtual void OnChangesSaved(GenericTableContextOperationEventArgs e)
        {
            if (ChangesSaved != null)
            {
                ChangesSaved(this, e);
            }
        }

        #endregion

    }
}
