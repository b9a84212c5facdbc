// Example: connects to the filter wheel on PORT, prints what it found, homes it, moves it to each POSITION
// in turn and disconnects.
using System;
using Jalrobex.FilterWheels.IFW;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: example PORT [POSITION...]");
    return 2;
}

try
{
    using (IFW ifw = new IFW(args[0]))
    {
        ifw.Connect();
        Console.WriteLine($"Model: {ifw.Model}, wheel {ifw.WheelID}, firmware {ifw.FirmwareVersion}, serial number {ifw.SerialNumber}");
        for (int slot = 1; slot <= ifw.Names.Length; slot++)
        {
            Console.WriteLine($"  filter {slot}: {ifw.Names[slot - 1]}");
        }
        Console.WriteLine($"Centering offsets: CW {ifw.CWCenteringOffset}, CCW {ifw.CCWCenteringOffset}");
        Console.WriteLine($"Current filter: {ifw.CurrentFilter}");

        await ifw.Home();
        Console.WriteLine($"Homed: filter {ifw.CurrentFilter}");
        foreach (string position in args[1..])
        {
            await ifw.GoTo(int.Parse(position));
            Console.WriteLine($"Moved to filter {ifw.CurrentFilter}");
        }
        ifw.Disconnect();
    }
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
