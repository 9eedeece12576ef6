/*
 * Holds the saved employees as one serializable list, starting empty.
 */
using System;
using System.Collections.Generic;

namespace Landenia.Saving
{
    [Serializable]
    public sealed class EmployeeCollectionSaveData
    {
        public List<EmployeeSaveData> Items = new List<EmployeeSaveData>();
    }
}
