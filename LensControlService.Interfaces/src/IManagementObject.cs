/*
 * Exposes string property reads on an object that must be disposed.
 */
using System;

namespace LensControlService.Interfaces;

public interface IManagementObject : IDisposable
{
    string GetPropertyValue(string propertyName);
}
