using SqlCopy.Configuration;
using SqlCopy.Models;
using Microsoft.Data.SqlClient;
using Serilog;
using Spectre.Console;

namespace SqlCopy.Services;

public class MaxErrorsReachedException : Exception
{
    public int MaxErrors { get; }
}
