// Stand-in for the other services of the system (WaterSupervision, the identity side) on the RabbitMQ
// broker: it publishes one event, given by its name and JSON, to the exchange, or prints the events
// that CommonService sends them.
//
//   dotnet run --project stubs/OtherServices -- publish <event name> '<json>'
//   dotnet run --project stubs/OtherServices -- listen [event name ...]
//
// The environment variables RABBITMQ_HOST (localhost) and RABBITMQ_EXCHANGE (Sylavex) name the broker
// and the exchange; listen defaults to the events that WaterSupervision receives.
using System.Text;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

var exchange = Environment.GetEnvironmentVariable("RABBITMQ_EXCHANGE") ?? "Sylavex";
var factory = new ConnectionFactory { HostName = Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost" };
await using var connection = await factory.CreateConnectionAsync("OtherServices");
await using var channel = await connection.CreateChannelAsync();
await channel.ExchangeDeclareAsync(exchange, ExchangeType.Direct, durable: true);

if (args is ["publish", var eventName, var json])
{
    await channel.BasicPublishAsync(exchange, eventName, Encoding.UTF8.GetBytes(json));
    Console.WriteLine("Published " + eventName);
}
else if (args is ["listen", ..])
{
    string[] names = args.Length > 1 ? args[1..] : ["Sylavex.WaterSupervision.Projects.SetProjectCascadedIdEto", "Sylavex.WaterSupervision.Sections.SetSectionCascadedIdEto"];
    var queue = (await channel.QueueDeclareAsync("OtherServices", durable: true, exclusive: false, autoDelete: false)).QueueName;
    foreach (var name in names) await channel.QueueBindAsync(queue, exchange, name);
    var consumer = new AsyncEventingBasicConsumer(channel);
    consumer.ReceivedAsync += async (_, message) =>
    {
        Console.WriteLine(message.RoutingKey + " " + Encoding.UTF8.GetString(message.Body.Span));
        await channel.BasicAckAsync(message.DeliveryTag, multiple: false);
    };
    await channel.BasicConsumeAsync(queue, autoAck: false, consumer);
    Console.WriteLine("Listening for " + string.Join(", ", names) + "; Ctrl+C ends.");
    await Task.Delay(Timeout.Infinite);
}
else
{
    Console.WriteLine("usage: publish <event name> <json> | listen [event name ...]");
    return 1;
}
return 0;
