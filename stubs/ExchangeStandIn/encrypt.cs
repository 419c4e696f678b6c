// Encrypts a 002 argument as its caller does (key of Program.decryptParameters): dotnet run stubs/ExchangeStandIn/encrypt.cs -- 'list|fqdn|user|password'
#:project ../../002_UraniumExchange/UraniumExchange.csproj
Console.WriteLine(Uranium_Exchange.PelvavioCryptoUtils.AES128_Encrypt(args[0], DateTime.Now.ToString("MM") + "<ARG_KEY_PART_1>" + DateTime.Now.ToString("dd") + "<ARG_KEY_PART_2>"));
