/*
 * Carries the outcome of an operation on a named add-on: success flag and any exception.
 */
using System;

namespace Addons.Entities
{
    public class AddonOprRes
    {
        public string AddonName { get; set; }
        public bool State { get; set; }
        public Exception ExceptionMessage { get; set; }
    }
}
