// Does the host program's part: connects, prints the node tree with each tag's current value and
// each node's batches, and closes the connection.
using System;
using GallaTor.Adapter;
using GallaTor.Adapter.Base;

using var connection = Connection.Create(args.Length > 0 ? args[0] : null);
foreach (var node in connection.Nodes)
{
    Print(node, "");
}

void Print(INode node, string indent)
{
    Console.WriteLine($"{indent}{node.Name}");
    var values = new object[node.Tags.Count];
    connection.ReadCurrentData(node.Tags, values);
    for (var i = 0; i < values.Length; i++)
    {
        Console.WriteLine($"{indent}  {node.Tags[i].Name} = {values[i]}");
    }

    foreach (var batch in node.GetActiveBatches(DateTime.MinValue, connection.CurrentTime))
    {
        Console.WriteLine($"{indent}  batch {batch.Name}: {batch.BeginTime:o} to {batch.EndTime:o}");
    }

    foreach (var child in node.Nodes)
    {
        Print(child, indent + "  ");
    }
}
