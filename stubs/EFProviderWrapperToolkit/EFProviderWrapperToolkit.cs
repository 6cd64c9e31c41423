// Stand-in for the EF provider wrapper toolkit, which no package registry serves: only the
// members that the tracing provider calls, written from those callers. It registers a wrapping
// provider, hands manifests and commands on to the wrapped provider, and builds an
// EntityConnection whose store connection is the wrapper.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Common.CommandTrees;
using System.Data.EntityClient;
using System.Data.Metadata.Edm;
using System.Data.Mapping;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace EFProviderWrapperToolkit
{
    /// <summary>
    /// Factory of a wrapping provider; EF asks it for the provider services.
    /// </summary>
    public abstract class DbProviderFactoryBase : DbProviderFactory, IServiceProvider
    {
        private DbProviderServices _services;

        protected DbProviderFactoryBase(DbProviderServices services)
        {
            _services = services;
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(DbProviderServices) ? _services : null;
        }

        /// <summary>
        /// Adds the provider to the table that DbProviderFactories.GetFactory reads, once.
        /// </summary>
        public static void RegisterProvider(string name, string invariantName, Type factoryType)
        {
            DataTable table = (DataTable)typeof(DbProviderFactories).GetMethod("GetProviderTable", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            lock (table)
            {
                if (table.Select("InvariantName = '" + invariantName.Replace("'", "''") + "'").Length == 0)
                    table.Rows.Add(name, name, invariantName, factoryType.AssemblyQualifiedName);
            }
        }
    }

    /// <summary>
    /// Provider services of a wrapper: the manifest token is "{inner invariant name};{inner token}",
    /// manifests and command definitions come from the inner provider, commands are wrapped.
    /// </summary>
    public abstract class DbProviderServicesBase : DbProviderServices
    {
        private static ConditionalWeakTable<DbProviderManifest, DbProviderServices> _innerServices = new ConditionalWeakTable<DbProviderManifest, DbProviderServices>();

        protected abstract DbCommand CreateCommandWrapper(DbCommand wrappedCommand);

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            DbConnectionWrapper wrapper = (DbConnectionWrapper)connection;
            return wrapper.WrappedProviderInvariantName + ";" + DbProviderServices.GetProviderServices(wrapper.WrappedConnection).GetProviderManifestToken(wrapper.WrappedConnection);
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            string[] parts = manifestToken.Split(new char[] { ';' }, 2);
            DbProviderServices services = DbProviderServices.GetProviderServices(DbProviderFactories.GetFactory(parts[0]).CreateConnection());
            DbProviderManifest manifest = services.GetProviderManifest(parts[1]);
            _innerServices.GetValue(manifest, m => services);
            return manifest;
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            DbProviderServices services;
            _innerServices.TryGetValue(providerManifest, out services);
            return new WrapperCommandDefinition(services.CreateCommandDefinition(providerManifest, commandTree), this);
        }

        private class WrapperCommandDefinition : DbCommandDefinition
        {
            private DbCommandDefinition _wrapped;
            private DbProviderServicesBase _services;

            public WrapperCommandDefinition(DbCommandDefinition wrapped, DbProviderServicesBase services)
            {
                _wrapped = wrapped;
                _services = services;
            }

            public override DbCommand CreateCommand()
            {
                return _services.CreateCommandWrapper(_wrapped.CreateCommand());
            }
        }
    }

    /// <summary>
    /// A connection that hands everything to the connection it wraps.
    /// </summary>
    public abstract class DbConnectionWrapper : DbConnection
    {
        public DbConnection WrappedConnection { get; set; }
        public string WrappedProviderInvariantName { get; set; }

        public override string ConnectionString { get { return WrappedConnection.ConnectionString; } set { WrappedConnection.ConnectionString = value; } }
        public override string Database { get { return WrappedConnection.Database; } }
        public override string DataSource { get { return WrappedConnection.DataSource; } }
        public override string ServerVersion { get { return WrappedConnection.ServerVersion; } }
        public override ConnectionState State { get { return WrappedConnection.State; } }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return WrappedConnection.BeginTransaction(isolationLevel);
        }

        public override void ChangeDatabase(string databaseName)
        {
            WrappedConnection.ChangeDatabase(databaseName);
        }

        public override void Close()
        {
            WrappedConnection.Close();
        }

        public override void Open()
        {
            WrappedConnection.Open();
        }
    }

    /// <summary>
    /// A command that hands everything to the command it wraps; its connection is the wrapper.
    /// </summary>
    public abstract class DbCommandWrapper : DbCommand
    {
        private DbConnection _connection;

        protected DbCommandWrapper(DbCommand wrappedCommand)
        {
            WrappedCommand = wrappedCommand;
        }

        public DbCommand WrappedCommand { get; private set; }

        public override string CommandText { get { return WrappedCommand.CommandText; } set { WrappedCommand.CommandText = value; } }
        public override int CommandTimeout { get { return WrappedCommand.CommandTimeout; } set { WrappedCommand.CommandTimeout = value; } }
        public override CommandType CommandType { get { return WrappedCommand.CommandType; } set { WrappedCommand.CommandType = value; } }
        public override bool DesignTimeVisible { get { return WrappedCommand.DesignTimeVisible; } set { WrappedCommand.DesignTimeVisible = value; } }
        public override UpdateRowSource UpdatedRowSource { get { return WrappedCommand.UpdatedRowSource; } set { WrappedCommand.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return WrappedCommand.Parameters; } }
        protected override DbTransaction DbTransaction { get { return WrappedCommand.Transaction; } set { WrappedCommand.Transaction = value; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = value;
                DbConnectionWrapper wrapper = value as DbConnectionWrapper;
                WrappedCommand.Connection = wrapper != null ? wrapper.WrappedConnection : value;
            }
        }

        public override void Cancel()
        {
            WrappedCommand.Cancel();
        }

        protected override DbParameter CreateDbParameter()
        {
            return WrappedCommand.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return WrappedCommand.ExecuteReader(behavior);
        }

        public override int ExecuteNonQuery()
        {
            return WrappedCommand.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return WrappedCommand.ExecuteScalar();
        }

        public override void Prepare()
        {
            WrappedCommand.Prepare();
        }
    }

    /// <summary>
    /// Builds an EntityConnection whose store connection is wrapped by the named providers.
    /// </summary>
    public static class EntityConnectionWrapperUtils
    {
        public static EntityConnection CreateEntityConnectionWithWrappers(string connectionString, string[] wrapperProviderNames)
        {
            EntityConnectionStringBuilder builder = new EntityConnectionStringBuilder(connectionString);
            DbConnection connection = DbProviderFactories.GetFactory(builder.Provider).CreateConnection();
            connection.ConnectionString = builder.ProviderConnectionString;
            string providerName = builder.Provider;
            foreach (string wrapperName in wrapperProviderNames)
            {
                DbConnectionWrapper wrapper = (DbConnectionWrapper)DbProviderFactories.GetFactory(wrapperName).CreateConnection();
                wrapper.WrappedConnection = connection;
                wrapper.WrappedProviderInvariantName = providerName;
                connection = wrapper;
                providerName = wrapperName;
            }

            List<XmlReader> csdl = new List<XmlReader>(), ssdl = new List<XmlReader>(), msl = new List<XmlReader>();
            foreach (string path in builder.Metadata.Split('|'))
            {
                string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.Trim());
                XmlDocument document = new XmlDocument();
                document.Load(file);
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".ssdl")
                {
                    foreach (string wrapperName in wrapperProviderNames)
                    {
                        XmlElement schema = document.DocumentElement;
                        schema.SetAttribute("ProviderManifestToken", schema.GetAttribute("Provider") + ";" + schema.GetAttribute("ProviderManifestToken"));
                        schema.SetAttribute("Provider", wrapperName);
                    }
                }
                (extension == ".csdl" ? csdl : extension == ".ssdl" ? ssdl : msl).Add(new XmlNodeReader(document));
            }

            EdmItemCollection edm = new EdmItemCollection(csdl);
            StoreItemCollection store = new StoreItemCollection(ssdl);
            MetadataWorkspace workspace = new MetadataWorkspace();
            workspace.RegisterItemCollection(edm);
            workspace.RegisterItemCollection(store);
            workspace.RegisterItemCollection(new StorageMappingItemCollection(edm, store, msl));
            workspace.RegisterItemCollection(new ObjectItemCollection());
            return new EntityConnection(workspace, connection);
        }
    }
}
