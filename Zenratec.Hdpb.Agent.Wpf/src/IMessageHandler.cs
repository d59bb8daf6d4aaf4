namespace Zenratec.Hdpb.Agent.Wpf;

/// <summary>
/// Handles the body of one message from the agent, chosen by its header in <see cref="MessageQueue"/>.
/// </summary>
internal interface IMessageHandler
{
    Task Handle(string message);
}
