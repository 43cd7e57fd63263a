// Stand-in for ABP's RabbitMQ distributed event bus (Volo.Abp.EventBus.RabbitMQ), written from its
// callers and settings: events go out to a direct exchange, named by their type's full name, as JSON;
// the service's own queue is bound to the names of the events its handlers handle. A message whose
// handler fails is logged and acknowledged, so it is not redelivered.
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Volo.Abp.Domain;
using Volo.Abp.EventBus.Distributed;
using Volo.Abp.Modularity;

namespace Volo.Abp.EventBus.RabbitMq;

public class AbpRabbitMqEventBusOptions
{
    /// <summary>
    /// ABP's own options name a connection by ConnectionName and keep hosts in AbpRabbitMqOptions;
    /// HostName exists only in this stub.
    /// </summary>
    public string HostName { get; set; } = "localhost";
    public string ClientName { get; set; }
    public string ExchangeName { get; set; }
}

/// <summary>Settings: RabbitMQ:Connections:Default:HostName, RabbitMQ:EventBus:ClientName and ExchangeName.</summary>
[DependsOn(typeof(AbpDddDomainModule))]
public class AbpEventBusRabbitMqModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<AbpRabbitMqEventBusOptions>(options =>
        {
            options.HostName = configuration["RabbitMQ:Connections:Default:HostName"] ?? options.HostName;
            configuration.GetSection("RabbitMQ:EventBus").Bind(options);
        });
        context.Services.AddSingleton<RabbitMqDistributedEventBus>();
        context.Services.Replace(ServiceDescriptor.Singleton<IDistributedEventBus>(sp => sp.GetRequiredService<RabbitMqDistributedEventBus>()));
    }

    public override Task OnApplicationInitializationAsync(ApplicationInitializationContext context) =>
        context.ServiceProvider.GetRequiredService<RabbitMqDistributedEventBus>().StartAsync();

    public override Task OnApplicationShutdownAsync(ApplicationShutdownContext context) =>
        context.ServiceProvider.GetRequiredService<RabbitMqDistributedEventBus>().DisposeAsync().AsTask();
}

public class RabbitMqDistributedEventBus(IServiceScopeFactory scopeFactory, IOptions<AbpDistributedEventBusOptions> options,
    IOptions<AbpRabbitMqEventBusOptions> rabbitMqOptions, ILogger<RabbitMqDistributedEventBus> logger)
    : LocalDistributedEventBus(scopeFactory, options), IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly AbpRabbitMqEventBusOptions _options = rabbitMqOptions.Value;
    private readonly SemaphoreSlim _publishLock = new(1, 1);
    private IConnection _connection;
    private IChannel _publishChannel;
    private IChannel _consumeChannel;

    public static string EventName(Type eventType) => eventType.ToString();

    public async Task StartAsync()
    {
        _connection = await new ConnectionFactory { HostName = _options.HostName }.CreateConnectionAsync(_options.ClientName);
        _publishChannel = await _connection.CreateChannelAsync();
        _consumeChannel = await _connection.CreateChannelAsync();
        await _consumeChannel.ExchangeDeclareAsync(_options.ExchangeName, ExchangeType.Direct, durable: true);
        await _consumeChannel.QueueDeclareAsync(_options.ClientName, durable: true, exclusive: false, autoDelete: false);

        var eventTypes = GetHandledEventTypes().ToDictionary(EventName);
        foreach (var name in eventTypes.Keys) await _consumeChannel.QueueBindAsync(_options.ClientName, _options.ExchangeName, name);

        var consumer = new AsyncEventingBasicConsumer(_consumeChannel);
        consumer.ReceivedAsync += async (_, message) =>
        {
            try
            {
                if (eventTypes.TryGetValue(message.RoutingKey, out var eventType))
                    await TriggerHandlersAsync(eventType, JsonSerializer.Deserialize(message.Body.Span, eventType, Json)!);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Handling event {EventName} failed; the message is dropped.", message.RoutingKey);
            }
            await _consumeChannel.BasicAckAsync(message.DeliveryTag, multiple: false);
        };
        await _consumeChannel.BasicConsumeAsync(_options.ClientName, autoAck: false, consumer);
    }

    protected override async Task SendAsync(Type eventType, object eventData)
    {
        await _publishLock.WaitAsync();
        try
        {
            // Messages go out with default properties, so they are not persistent and carry no
            // message id; ABP's bus marks them persistent and sets a MessageId.
            await _publishChannel.BasicPublishAsync(_options.ExchangeName, EventName(eventType), JsonSerializer.SerializeToUtf8Bytes(eventData, eventType, Json));
        }
        finally
        {
            _publishLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_connection != null) await _connection.CloseAsync();
    }
}
