// Substituto do jogo (Bin64\Game.exe), para experimentar o botao Jogar do launcher: mostra o
// servidor que recebeu em +online_server / +online_server_port e confere se a porta do jogo
// responde. Nao e o jogo.
using System.Net.Sockets;

var host = "";
var porta = 0;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "+online_server") host = args[i + 1];
    else if (args[i] == "+online_server_port") int.TryParse(args[i + 1], out porta);
}
Console.WriteLine("Jogo substituto, aberto em " + Environment.CurrentDirectory);
Console.WriteLine("Servidor: " + host + ":" + porta);
try
{
    using var c = new TcpClient();
    c.Connect(host, porta);
    Console.WriteLine("A porta do jogo respondeu.");
}
catch (Exception ex) { Console.WriteLine("A porta do jogo não respondeu: " + ex.Message); }
Console.WriteLine("Enter fecha.");
Console.ReadLine();
