// dotnet run --project example -- <mode byte in hex> <payload in hex>, e.g. -- 16 0102FF10
using System;
using System.Collections.Generic;
using AlteRel.Dbox;
using AlteRel.Stubs;

// Handlers are attached before PrimeMode so that the mode event raised during priming gets
// printed.
var engine = new DboxProtocolEngine();
var plain = new List<byte>();
engine.OnModeDetected += mode => Console.WriteLine($"mode detected: {mode}");
engine.OnPlainByte += plain.Add;
engine.OnFrame += frame => Console.WriteLine($"frame out:     {Convert.ToHexString(frame)}");

// Both arguments are hex: args[0] is parsed as one mode byte and args[1] as the payload, so a
// missing argument or bad hex throws before anything is sent.
engine.PrimeMode(Convert.ToByte(args[0], 16));
Console.WriteLine($"mode:          {engine.Mode}");

var wire = engine.BuildTxFrame(Convert.FromHexString(args[1]));
Console.WriteLine($"wire sent:     {Convert.ToHexString(wire)}");

var device = new DboxDevice(engine.Mode);
var answer = device.Answer(wire);
Console.WriteLine($"device got:    {Convert.ToHexString(device.Received)}");
Console.WriteLine($"device answer: {Convert.ToHexString(answer)}");

// The answer goes in one byte at a time, the way a serial reader would deliver it.
foreach (var b in answer) engine.FeedByte(b);
if (plain.Count > 0) Console.WriteLine($"plain out:     {Convert.ToHexString(plain.ToArray())}");
