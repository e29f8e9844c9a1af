/*
 * Bridges one thing to an OPC UA server: it keeps the thing's properties by name, turns each name
 * into a node id string, opens a session through endpoint discovery, and subscribes each node as a
 * monitored item whose value changes are sent to the sender service as deltas. Three concurrent
 * maps share the node state: properties by name, the one property that owns each node id, and at
 * most one second claimant per node id. _notifications collects per-property errors that drive
 * "with_error" and "connected" state updates. SaveConfiguration must run before anything that
 * builds node ids or connects, because those read the stored config fields.
 */
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Opc.Ua;
using Opc.Ua.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using static opcua_agent.Defaults;

namespace opcua_agent {

  public class Device : IDevice {

    private readonly ulong _id;
    private readonly ConcurrentDictionary<string, Gateway.Property> _properties;
    /// <summary>
    /// Maps a node id string to the property that owns that node; SubscriptionDelegate looks it up
    /// by the monitored item's StartNodeId text, so only the owner receives values and only the
    /// owner may be written.
    /// </summary>
    private readonly ConcurrentDictionary<string, Gateway.Property> _mapNodesProperties;
    /// <summary>
    /// Holds one extra property per node id that claims an already owned node; DeleteProperty
    /// promotes it to owner when the owner is removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, Gateway.Property> _mapDuplicatedNodes;
    /// <summary>
    /// Guards the flags, config, attributes, pending actions and the session teardown in Close; the
    /// property maps rely on being concurrent dictionaries instead.
    /// </summary>
    private readonly Mutex _lock;
    private readonly Queue<Gateway.Action> _pendingActions;
    /// <summary>
    /// Per-property errors; while it holds any entry, state updates report "with_error" with its
    /// message.
    /// </summary>
    private readonly common_agent.ErrorNotifications _notifications;

    /// <summary>
    /// Linked to the caller's token, so cancelling that token also ends the waits in
    /// RebuildNodesProperties and InitSubscriptions.
    /// </summary>
    private CancellationTokenSource _ctx;
    private common_agent.IService _sender;
    private Gateway.Config _config;
    /// <summary>
    /// Set whenever an error state is reported or a notification is cleared; the next clean data
    /// notification then reports "connected" once and resets it.
    /// </summary>
    private bool _stateUpdate;
    private bool _autoReconnect;
    private Struct _attributes;
    private Session _session;
    private Subscription _subscription;

    public Device(ulong id, common_agent.IService sender, CancellationToken ctx ) {
      this._id = id;
      this._lock = new Mutex();
      this._properties = new ConcurrentDictionary<string, Gateway.Property>();
      this._mapNodesProperties = new ConcurrentDictionary<string, Gateway.Property>();
      this._mapDuplicatedNodes = new ConcurrentDictionary<string, Gateway.Property>();
      this._autoReconnect = false;
      this._pendingActions = new Queue<Gateway.Action>();
      this._notifications = new common_agent.ErrorNotifications();
      this._stateUpdate = false;
      InitDevice( ctx, sender );
    }

    /// <summary>
    /// The linked source lets the caller's cancellation reach this device without the device being
    /// able to cancel the caller's token; the result is null in every case.
    /// </summary>
    public common_agent.Errors InitDevice(CancellationToken ctx, common_agent.IService sender ) {
      _ctx = CancellationTokenSource.CreateLinkedTokenSource( ctx );
      _sender = sender;
      return null;
    }

    public ulong ThingId(){
      _lock.WaitOne();
      try {
        return this._id;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    public bool StateUpdate(){
      _lock.WaitOne();
      try {
        return this._stateUpdate;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    public void EnableStateUpdate( bool value ) {
      _lock.WaitOne();
      try {
        this._stateUpdate = value;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    public bool AutoReconnect(){
      _lock.WaitOne();
      try {
        return this._autoReconnect;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    public void EnableAutoReconnect( bool value ){
      _lock.WaitOne();
      try {
        this._autoReconnect = value;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    //PendingActions functions
    public void AddPendingAction( Gateway.Action action ){
      _lock.WaitOne();
      try {
        this._pendingActions.Enqueue( action );
      } finally {
        _lock.ReleaseMutex();
      }
    }

    /// <summary>
    /// Returns the device's own queue instance, so dequeuing from the result drains the device's
    /// pending actions.
    /// </summary>
    public Queue<Gateway.Action> AllPendingActions(){
      _lock.WaitOne();
      try {
        return this._pendingActions;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    //Attributes functions

    ///Return true if attributes are updated and an error
    public (bool, common_agent.Errors) UpdateAttributes( Struct attrs ){
      common_agent.Errors errRes = null;
      bool resUpdated = false;
      _lock.WaitOne();
      try {
        if ( this._attributes == null || !this._attributes.Equals( attrs ) ) {
          this._attributes = attrs;
          resUpdated = true;
        }
      } catch ( Exception e ) {
        errRes = new common_agent.Errors(e.Message);
      } finally {
        _lock.ReleaseMutex();
      }
      return (resUpdated, errRes);
    }

    //Configuration functions

    ///Return the changed configuration fields and an error if error occurs.
    public (Dictionary<string, bool>, common_agent.Errors) SaveConfiguration( Gateway.Config config ) {
      common_agent.Errors errRes = null;
      Dictionary<string, bool> resChanged = new Dictionary<string, bool>();
      _lock.WaitOne();
      try {
        if ( this._config?.Value == null) {
          this._config = config;
          resChanged.Add( IntervalKey, true );
          resChanged.Add( NamespaceKey, true );
          resChanged.Add( SecurityModeKey, true );
          resChanged.Add( SecurityPolicyKey, true );
          resChanged.Add( UrlKey, true );
        } else if ( !this._config.Value.Equals( config.Value ) ) {
          MapField<string, Value> configFields = this._config.Value.Fields;
          MapField<string, Value> newFields = config.Value.Fields;
          if ( !configFields[IntervalKey].Equals( newFields[IntervalKey] ) ) {
            this._config.Value.Fields[IntervalKey] = newFields[IntervalKey];
            resChanged.Add( IntervalKey, true );
          }
          if ( !configFields[NamespaceKey].Equals( newFields[NamespaceKey] ) ) {
            this._config.Value.Fields[NamespaceKey] = newFields[NamespaceKey];
            resChanged.Add( NamespaceKey, true );
          }
          if ( !configFields[SecurityModeKey].Equals( newFields[SecurityModeKey] ) ) {
            this._config.Value.Fields[SecurityModeKey] = newFields[SecurityModeKey];
            resChanged.Add( SecurityModeKey, true );
          }
          if ( !configFields[SecurityPolicyKey].Equals( newFields[SecurityPolicyKey] ) ) {
            this._config.Value.Fields[SecurityPolicyKey] = newFields[SecurityPolicyKey];
            resChanged.Add( SecurityPolicyKey, true );
          }
          if ( !configFields[UrlKey].Equals( newFields[UrlKey] ) ) {
            this._config.Value.Fields[UrlKey] = newFields[UrlKey];
            resChanged.Add( UrlKey, true );
          }
        }
      } catch (Exception e) {
        errRes = new common_agent.Errors(e.Message);
      } finally {
        _lock.ReleaseMutex();
      }
      return (resChanged, errRes);
    }

    /// <summary>
    /// Gives ErrConfigNotFound until SaveConfiguration has stored a config.
    /// </summary>
    public (Struct, common_agent.Errors) ConfigurationValue(){
      if ( this._config == null) {
        return ( null, ErrConfigNotFound);
      }
      Struct resCfg;
      _lock.WaitOne();
      try {
        resCfg = this._config.Value;
      } finally {
        _lock.ReleaseMutex();
      }
      return (resCfg, null);
    }

    /// <summary>
    /// Returns the stored map itself; with no saved config the dereference throws, so callers need
    /// SaveConfiguration first.
    /// </summary>
    public MapField<string, Value> ConfigurationFields(){
      _lock.WaitOne();
      try {
        return this._config.Value.Fields;
      } finally {
        _lock.ReleaseMutex();
      }
    }

    public (Gateway.Property, common_agent.Errors) FindProperty( string name ) {
      common_agent.Errors errRes = null;
      Gateway.Property res;
      // When the name is unknown, res stays null and ErrNotFound is returned.
      if (!this._properties.TryGetValue(name, out res)) {
        errRes = ErrNotFound;
      }
      return (res, errRes);
    }

    /// <summary>
    /// Stores the property by name, then settles node ownership; resUpdated is true only when an
    /// existing entry was replaced.
    /// </summary>
    public ( bool, common_agent.Errors ) SaveProperty(Gateway.Property property) {
      if (!BuildNodeId( property.Id.Name, out string nodeIdName)){
        return ( false, Defaults.ErrBuildNodeId );
      }
      bool resUpdated = false;
      var (resProperty, resErr) = FindProperty( property.Id.Name );
      if (resErr == null){
        resUpdated = this._properties.TryUpdate( property.Id.Name, property, resProperty );
      } else {
        this._properties.TryAdd( property.Id.Name, property );
      }
      // Another name already owns this node id, so the new property becomes the node's duplicate,
      // replacing any earlier one, and is not subscribed.
      if ( this._mapNodesProperties.TryGetValue( nodeIdName, out Gateway.Property prop ) && prop.Id.Name != property.Id.Name ) {
        this._mapDuplicatedNodes.AddOrUpdate( nodeIdName, property, ( k, _ ) => {
          return property;
        });
        return ( resUpdated, new common_agent.Errors( $"Already registered as {nodeIdName} for this namespace") );
      }
      this._mapNodesProperties.AddOrUpdate( nodeIdName, property, ( k, _ ) => {
        return property;
      });
      // A non-null prop here means the same name already owned the node and has a monitored item,
      // so re-saving does not add a second one; when disconnected, ConnectOpcUaServer subscribes
      // later.
      if ( !IsConnected() || prop != null ){
        return ( resUpdated, null );
      }
      return ( resUpdated, Subscribe( nodeIdName, property ) );
    }

    /// <summary>
    /// Unknown names return without error; a known name is removed from _properties before its node
    /// id is built, so a build failure still leaves it removed.
    /// </summary>
    public common_agent.Errors DeleteProperty( string name ) {
      if ( !this._properties.ContainsKey( name ) ) {
        return null;
      }
      _ = this._properties.TryRemove( name, out _ );
      // Clearing its error sets the flag so the next clean value reports the device as active
      // again.
      if ( this._notifications.Contains( name ) ) {
        this._notifications.Remove( name );
        EnableStateUpdate( true );
      }
      if ( !BuildNodeId(name, out string nodeIdKey ) ){
        return Defaults.ErrBuildNodeId;
      }
      if ( this._mapNodesProperties.TryGetValue( nodeIdKey, out Gateway.Property resProp ) ) {
        if ( resProp.Id.Name == name ) {
          // The owner is leaving and a duplicate waits: the duplicate becomes owner and keeps the
          // existing monitored item on the same node, because SubscriptionDelegate resolves the
          // owner on every notification.
          if ( this._mapDuplicatedNodes.TryGetValue( nodeIdKey, out Gateway.Property resPropDup ) ) {
            _ = this._mapNodesProperties.TryUpdate( nodeIdKey, resPropDup, resProp );
            _ = this._mapDuplicatedNodes.TryRemove( nodeIdKey, out _ );
            this._notifications.Remove( resPropDup.Id.Name );
            return null;
          } else {
            _ = this._mapNodesProperties.TryRemove( nodeIdKey, out _ );
          }
        } else {
          // The deleted name is not the owner, so only the duplicate slot for this node id is
          // cleared and the subscription stays as is.
          _ = this._mapDuplicatedNodes.TryRemove( nodeIdKey, out _ );
          return null;
        }
      } else {
        return null;
      }
      if ( this._subscription == null ) {
        return null;
      }
      MonitoredItem itemToDelete = null;
      // Items are matched by StartNodeId's text against the built node id string, the same key
      // form used in _mapNodesProperties.
      foreach (MonitoredItem item in this._subscription.MonitoredItems) {
        if (item.StartNodeId.ToString().Equals(nodeIdKey)) {
          itemToDelete = item;
          break;
        }
      }
      if (itemToDelete == null) {
        return null;
      }
      this._subscription.RemoveItem( itemToDelete );
      // ApplyChanges sends the removal of the item to the server.
      this._subscription.ApplyChanges();
      return null;
    }

    /// <summary>
    /// Checks in order that the property exists, the session is connected, its node id can be built
    /// and the property owns that node, so a duplicate cannot write.
    /// </summary>
    public common_agent.Errors WriteProperty( Gateway.Write write) {
      var (property, err) = FindProperty( write.Id.Name );
      if (err != null ) {
        return new common_agent.Errors($"Property {write.Id.Name} {err.Message}");
      }
      if (!IsConnected()) {
        return new common_agent.Errors($"Error while writing property {write.Id.Name}: {ErrDeviceDisconnected.Message}");
      }
      if (!BuildNodeId(write.Id.Name, out string nodeIdName)){
        return Defaults.ErrBuildNodeId;
      }
      if ( this._mapNodesProperties.TryGetValue( nodeIdName, out Gateway.Property prop ) ) {
        if (prop.Id.Name != write.Id.Name ) {
          return new common_agent.Errors($"Error while writing property {write.Id.Name} use property {prop.Id.Name} for this namespace");
        }
      } else {
        return new common_agent.Errors($"Property {write.Id.Name} node id name {nodeIdName} not found");
      }
      try {
        var dataType = property.Type;
        var writeValue = new WriteValue {
          NodeId = new NodeId( nodeIdName ),
          AttributeId = Attributes.Value
        };
        // NumberValue is a double and Convert rounds to even and throws on overflow: 2.5 as
        // Opcuai32 writes 2, and 300 as Opcuabyte throws OverflowException, which the catch below
        // turns into an error.
        switch (dataType) {
          case common_agent.DataTypes.Opcuabool:
            writeValue.Value.Value = write.Value.BoolValue; break;
          case common_agent.DataTypes.Opcuasbyte:
            writeValue.Value.Value = Convert.ToSByte(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuabyte:
            writeValue.Value.Value = Convert.ToByte(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuai16:
            writeValue.Value.Value = Convert.ToInt16(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuau16:
            writeValue.Value.Value = Convert.ToUInt16(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuai32:
            writeValue.Value.Value = Convert.ToInt32(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuau32:
            writeValue.Value.Value = Convert.ToUInt32(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuai64:
            writeValue.Value.Value = Convert.ToInt64(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuau64:
            writeValue.Value.Value = Convert.ToUInt64(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuafloat:
            writeValue.Value.Value = Convert.ToSingle(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuadouble:
            writeValue.Value.Value = Convert.ToDouble(write.Value.NumberValue); break;
          case common_agent.DataTypes.Opcuastring:
            writeValue.Value.Value = write.Value.StringValue; break;
          default:
            return new common_agent.Errors($"Error while writing property {write.Id.Name} unknown or not supported type {dataType}");
        }
        var writeValues = new WriteValueCollection(){ writeValue };
        // Exactly one value is written, so results[0] is its status; the Validate calls throw when
        // the response lists don't match the request, and the catch reports that.
        _session.Write(null, writeValues, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos);
        ClientBase.ValidateResponse(results, writeValues);
        ClientBase.ValidateDiagnosticInfos(diagnosticInfos, writeValues);
        if (StatusCode.IsBad(results[0])){
          return new common_agent.Errors($"Error while writing property {write.Id.Name} OPC UA error: {results[0]}");
        }
      } catch ( Exception e ) {
        return new common_agent.Errors($"Error while writing property {write.Id.Name} OPC UA Exception: {e.Message}" );
      }
      return null;
    }

    /// Returns error if connection fails and ErrorNotifications with some subscribe errors
    public (common_agent.Errors, common_agent.ErrorNotifications ) ConnectOpcUaServer( Dictionary<string, object> opcuaConfig ) {
      if (IsConnected()) {
        return (null, this._notifications);
      }
      MapField<string, Value> fields = ConfigurationFields();
      string url = fields.ContainsKey(UrlKey) ? fields[UrlKey].StringValue : "";
      // https URLs get "/discovery" appended once before the discovery client is created.
      if ( url.StartsWith( "https" ) && !url.EndsWith( "/discovery" ) ) {
        url += "/discovery";
      }
      var uri = new Uri( url );
      var securityMode = MessageSecurityMode.None;
      string securityPolicy = fields.ContainsKey(SecurityPolicyKey) ? fields[SecurityPolicyKey].StringValue : SecurityPolicyDefaultValue;
      string securityMethod = fields.ContainsKey(SecurityModeKey) ? fields[SecurityModeKey].StringValue : SecurityModeDefaultValue;
      // "Sign&Encrypt" is no enum name, so it is mapped by hand; other text is parsed
      // case-insensitively, a failed parse leaves the enum's default value rather than None, and
      // empty text keeps None.
      if ( securityMethod == "Sign&Encrypt" ) {
        securityMode = MessageSecurityMode.SignAndEncrypt;
      } else if ( !string.IsNullOrEmpty( securityMethod ) ) {
        _ = System.Enum.TryParse( securityMethod, true, out securityMode );
      }
      EndpointConfiguration endpointConfig = EndpointConfiguration.Create();
      EndpointDescription descriptionEP = null;
      using (DiscoveryClient client = DiscoveryClient.Create(uri, endpointConfig)) {
        EndpointDescriptionCollection collectionEP = null;
        try {
          collectionEP = client.GetEndpoints( null );
        } catch ( Exception e ) {
          return (new common_agent.Errors( e.Message ), this._notifications);
        }
        // Takes the first endpoint with the same URL scheme and security mode whose policy URI
        // ends with the configured policy name, or either side's policy is empty.
        foreach (EndpointDescription ep in collectionEP) {
          if (ep.EndpointUrl.StartsWith(uri.Scheme) && 
            securityMode == ep.SecurityMode && (string.IsNullOrEmpty( securityPolicy ) || 
            string.IsNullOrEmpty(ep.SecurityPolicyUri) ||
            ep.SecurityPolicyUri.EndsWith(securityPolicy))) {
            descriptionEP = ep;
            break;
          }
        }
      }
      if ( descriptionEP == null ) {
        return (new common_agent.Errors( "Endpoint not found" ), null);
      }
      if ( !opcuaConfig.ContainsKey(ApplicationConfigurationKey)) {
        return (new common_agent.Errors("OPC UA ApplicationConfiguration not found"), null);
      }
      var applicationCfg = (ApplicationConfiguration)opcuaConfig[ApplicationConfigurationKey];
      // A certificate is prepared only when the configured policy text is not exactly "None".
      if ( securityPolicy != "None" ) {
        common_agent.Errors errCert = Encoder.PrepareCertificate( applicationCfg, ConfigurationFields() );
        if ( errCert != null ){
          return (errCert, null);
        }
      }
      var endpointCfg = EndpointConfiguration.Create( applicationCfg );
      var endpointCfd = new ConfiguredEndpoint( null, descriptionEP, endpointCfg );
      string username = opcuaConfig.ContainsKey(UsernameKey) ? ((Value)opcuaConfig[UsernameKey]).StringValue : "";
      string password = opcuaConfig.ContainsKey(PasswordKey) ? ((Value)opcuaConfig[PasswordKey]).StringValue : "";
      // An empty or missing username gives an anonymous identity; otherwise username and password
      // are sent.
      UserIdentity userIdentity = string.IsNullOrEmpty( username ) ? new UserIdentity( new AnonymousIdentityToken() ) : new UserIdentity( username, password ) ;
      try {
        // Blocks on the async create with a 60000 ms session timeout; failures, including wrapped
        // task exceptions, come back as an error.
        this._session = Session.Create(applicationCfg, endpointCfd, false, "VELVORO OPC UA Agent " + ThingId().ToString(), 60000, userIdentity, null ).Result;
      } catch (Exception e) {
        return (new common_agent.Errors( e.Message ), null);
      }
      if ( this._session == null ) {
        return (new common_agent.Errors( "Session cannot be created" ), null);
      }
      // A subscription is created only when none exists; Close sets it to null, so each reconnect
      // after Close builds a new one on the new session.
      if ( this._subscription == null) {
        this._subscription = new Subscription(this._session.DefaultSubscription) {
          DisplayName = ThingId().ToString(),
          PublishingInterval = 0,
          PublishingEnabled = true
        };
        this._session.AddSubscription( this._subscription );
        this._subscription.Create();
      }
      if ( this._subscription == null ) {
        return (new common_agent.Errors("Subscription cannot be created"), null);
      }
      InitSubscriptions();
      return (null, this._notifications);
    }

    /// <summary>
    /// Connected requires both a session object and the session reporting Connected.
    /// </summary>
    public bool IsConnected() {
      return this._session != null && this._session.Connected;
    }

    public common_agent.Errors Disconnect() {
      if ( !IsConnected() ) {
        return null;
      }
      return Close();
    }

    /// <summary>
    /// Disposes and clears session and subscription under the lock so a later ConnectOpcUaServer
    /// starts fresh.
    /// </summary>
    public common_agent.Errors Close() {
      common_agent.Errors resErr = null;
      _lock.WaitOne();
      try {
        this._session?.Dispose();
        this._subscription?.Dispose();
        this._session = null;
        this._subscription = null;
      } catch (Exception e) {
        resErr = new common_agent.Errors(e.Message);
      } finally {
        _lock.ReleaseMutex();
      }
      return resErr;
    }

    /// <summary>
    /// Clears every map and disposes the lock, so the device can't be used afterwards.
    /// </summary>
    public void Dispose() {
      this._properties.Clear();
      this._mapNodesProperties.Clear();
      this._mapDuplicatedNodes.Clear();
      this._lock?.Dispose();
      this._session?.Dispose();
      this._subscription?.Dispose();
    }

    //Inner functions

    public common_agent.Errors RebuildNodesProperties() {
      this._mapNodesProperties.Clear();
      this._mapDuplicatedNodes.Clear();
      List<Task> tasks = new List<Task>();
      var arrProperties = this._properties.ToArray();
      for ( int i = 0; i < arrProperties.Length; i++ ){
        var (key, value ) = arrProperties[i];
        tasks.Add(new Task( () => {
          if (!BuildNodeId( key, out string nodeIdNameKey)) {
            this._notifications.Save( key, Defaults.ErrBuildNodeId );
            return;
          }
          // Tasks run in parallel, so which of two clashing properties is seen first depends on
          // scheduling.
          if ( this._mapNodesProperties.TryGetValue( nodeIdNameKey, out Gateway.Property prop ) ) {
            if ( prop.Id.Name == value.Id.Name ) {
              return;
            }
            // When Validator.HasNodeIdNotation is false for the current owner's name, the newcomer
            // takes the node and the old owner becomes the duplicate carrying the error.
            if ( !Validator.HasNodeIdNotation( prop.Id.Name ) ) {
              this._notifications.Save( prop.Id.Name, new common_agent.Errors( $"Already registered as {nodeIdNameKey} for this namespace") );
              this._mapNodesProperties.TryUpdate( nodeIdNameKey, value, prop );
              this._mapDuplicatedNodes[nodeIdNameKey] = prop;
              return;
            }
            // Otherwise a newcomer without node id notation becomes the duplicate; when both names
            // pass HasNodeIdNotation, the newcomer is kept in neither map.
            if ( !Validator.HasNodeIdNotation( value.Id.Name ) ) {
              this._notifications.Save( value.Id.Name, new common_agent.Errors( $"Already registered as {nodeIdNameKey} for this namespace") );
              this._mapDuplicatedNodes[nodeIdNameKey] = value;
            }
          } else {
            this._notifications.Remove( value.Id.Name );
            this._mapNodesProperties.AddOrUpdate( nodeIdNameKey, value, ( k, _ ) => {
              return value;
            });
            _ = this._mapDuplicatedNodes.TryRemove( nodeIdNameKey, out _ );
          }
        }));
      }
      Parallel.ForEach( tasks, task => { task.Start();});
      // After all tasks one "with_error" report is sent if any notification exists; Wait blocks
      // the caller until then, and cancelling _ctx ends the wait with OperationCanceledException.
      Task.WhenAll( tasks ).ContinueWith((done) => {
        if ( this._notifications.Count() <= 0 ){
          return;
        }
        this._sender.UpdateValue( common_agent.ProtoUtils.StateUpdate( ThingId(), "with_error", this._notifications.Message() ) );
        EnableStateUpdate( true );
      }, this._ctx.Token ).Wait( this._ctx.Token );
      return null;
    }

    //Return success and the node id name
    private bool BuildNodeId(string name, out string nodeIdName ){
      if (Defaults.FullNodeIdRegex.Match( name.ToLower( CultureInfo.InvariantCulture ) ).Success) {
        nodeIdName = name;
        return true;
      }
      // Names not matching FullNodeIdRegex need a configured namespace; without one the build
      // fails.
      if (!ConfigurationFields().TryGetValue(NamespaceKey, out Value nsValue)) {
        nodeIdName = null;
        return false;
      }
      // The namespace number is cast to int, so 2.9 becomes 2; if a name Pump1 matches neither
      // pattern and namespace is 3, the result is ns=3;s=Pump1.
      if (Defaults.PartialNodeIdRegex.Match( name.ToLower( CultureInfo.InvariantCulture ) ).Success) {
        nodeIdName = $"ns={(int)nsValue.NumberValue};{name}";
      } else {
        nodeIdName = $"ns={(int)nsValue.NumberValue};s={name}";
      }
      return true;
    }

    /// <summary>
    /// Subscribes every owned node in parallel, saves each failure under the property's name and
    /// sends one combined "with_error" report, blocking like RebuildNodesProperties.
    /// </summary>
    private common_agent.Errors InitSubscriptions(){
      if (this._subscription == null) {
        return new common_agent.Errors("Impossible to subscribe");
      }
      List<Task> tasks = new List<Task>();
      var arrProperties = this._mapNodesProperties.ToArray();
      for ( int i = 0; i < arrProperties.Length; i++ ){
        var (nodeIdName, property) = arrProperties[i];
        tasks.Add(new Task( () => {
          common_agent.Errors resErr = Subscribe( nodeIdName, property );
          if ( resErr != null ) {
            this._notifications.Save( property.Id.Name, resErr );
          }
        }));
      }
      Parallel.ForEach( tasks, task => { task.Start();});
      Task.WhenAll( tasks ).ContinueWith((done) => {
        if ( this._notifications.Count() <= 0 ){
          return;
        }
        this._sender.UpdateValue( common_agent.ProtoUtils.StateUpdate( ThingId(), "with_error", this._notifications.Message() ) );
        EnableStateUpdate( true );
      }, this._ctx.Token ).Wait( this._ctx.Token );
      return null;
    }

    //This function don't check if the property is duplicated
    private common_agent.Errors Subscribe( string nodeIdName, Gateway.Property property ) {
      if ( this._subscription == null ) {
        return new common_agent.Errors("Impossible to subscribe");
      }
      try {
        // With no configured interval, -1 asks the server to sample at the publishing interval.
        if ( !ConfigurationFields().TryGetValue( IntervalKey, out Value interval ) ) {
          interval = Value.ForNumber( -1);
        }
        var monitoredItem = new MonitoredItem(this._subscription.DefaultItem) {
          StartNodeId = new NodeId( nodeIdName ),
          AttributeId = Attributes.Value,
          MonitoringMode = MonitoringMode.Reporting,
          SamplingInterval = (int)interval.NumberValue,
          QueueSize = 0,
          DiscardOldest = true
        };
        monitoredItem.Notification += SubscriptionDelegate;
        _ = this._subscription.AddItem( monitoredItem );
        this._subscription.ApplyChanges();
      } catch (Exception e) {
        return new common_agent.Errors($"Error adding property {property.Id.Name} as a monitored item: {e.Message}");
      }
      return null;
    }

    /// <summary>
    /// Values for a node with no owner are dropped; otherwise each queued value becomes a SetValue
    /// delta, even when conversion also reports a notification.
    /// </summary>
    private void SubscriptionDelegate( MonitoredItem item, MonitoredItemNotificationEventArgs e ) {
      var updates = new common_agent.UpdateBuilder();
      if ( !this._mapNodesProperties.TryGetValue( item.StartNodeId.ToString(), out Gateway.Property property ) ) {
        return;
      }
      try {
        foreach ( DataValue value in item.DequeueValues() ) {
          (Value newValue, common_agent.Errors resNotification) = Encoder.ToValue( property.Type, value);
          updates.AddDelta( ThingId(), property.Id.Name, Gateway.Delta.Types.DeltaType.SetValue, newValue );
          if (resNotification != null) {
            this._notifications.Save( property.Id.Name, resNotification ); 
          } else {
            this._notifications.Remove( property.Id.Name );
          }
        }
      } catch ( Exception err ) {
        this._sender.UpdateValue( common_agent.ProtoUtils.StateUpdate( ThingId(), "with_error", $"Error while monitoring property {property.Id.Name}: {err.Message}" ) );
        EnableStateUpdate( true );
      }
      if ( updates.Count() > 0) {
        this._sender.UpdateValue( updates.Get() );
      }
      // Example: a conversion error sends "with_error" and sets the flag; the next good value
      // clears that entry, the count drops to zero, and "Active" is sent once as the flag resets.
      if ( this._notifications.Count() > 0 ) {
        this._sender.UpdateValue( common_agent.ProtoUtils.StateUpdate( ThingId(), "with_error", this._notifications.Message() ) );
        EnableStateUpdate( true );
      } else if ( StateUpdate() ) {
        this._sender.UpdateValue( common_agent.ProtoUtils.StateUpdate( ThingId(), "connected", "Active" ) );
        EnableStateUpdate( false );
      }
    }
  }
}
