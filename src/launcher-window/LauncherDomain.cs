/*
 * Data shapes for a launch preflight check: a report with a launch verdict and per-item results,
 * and an exception that carries a blocked report.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using SYRONEX;

namespace SYRONEX {
    internal sealed class LaunchPreflightItem { public string id; public string status; public string title; public string message; public string route; public string[] details; public bool canAutoSort; }
    internal sealed class LaunchPreflightReport { public bool canLaunch; public string checkedUtc; public string message; public LaunchPreflightItem[] items; internal LaunchReadSet Evidence; }
    /// <summary>
    /// The exception message is taken from report.message, so a null report throws before Report is
    /// set.
    /// </summary>
    internal sealed class LaunchPreflightBlockedException : Exception { public readonly LaunchPreflightReport Report; internal LaunchPreflightBlockedException(LaunchPreflightReport report) : base(report.message) { Report = report; } }
}
