/*
 * Copies the pending changes of a source MaketListDataSet into a target one, table by table, so
 * the target's rows carry the same Added, Modified or Deleted state as the source. Five tables are
 * handled in a fixed order: MODES_Makets, MODES_MaketObjects, MODES_MaketsAccept,
 * MODES_MaketValues and MODES_ChildMakets. Each one uses the same pattern: create a fresh target
 * row, temporarily change the source row's state so its values can be read, copy them, then give
 * both rows the wanted state.
 */
using System.Data;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
  public static class MaketsUtil
  {
    /// <summary>
    /// No existing target rows are matched or updated: every changed source row becomes a new
    /// target row. Unchanged rows are skipped, so a source table with one Unchanged, one Modified
    /// and one Deleted row adds two target rows, one Modified and one Deleted. The source rows end
    /// with their original states, but a Modified or Added source row is left with AcceptChanges
    /// applied, so its original values now equal its current ones.
    /// </summary>
    public static void MergeMaketsDatasets(MaketListDataSet valuesToUpdate, MaketListDataSet datavalues)
    {
      foreach (MaketListDataSet.MODES_MaketsRow maketRowFromB in datavalues.MODES_Makets)
      {
        // The new row is created before the state check, so for rows in any other state it is
        // built but never added.
        MaketListDataSet.MODES_MaketsRow maketRowInset = valuesToUpdate.MODES_Makets.NewMODES_MaketsRow();
        if (maketRowFromB.RowState == DataRowState.Deleted)
        {
          valuesToUpdate.MODES_Makets.AddMODES_MaketsRow(maketRowInset);
          // A Deleted row's values cannot be read through ItemArray. RejectChanges brings back the
          // row and its original values so they can be copied.
          maketRowFromB.RejectChanges();
          maketRowInset.ItemArray = maketRowFromB.ItemArray;
          // AcceptChanges first makes the target row Unchanged, so the following Delete marks it
          // Deleted instead of removing it. Deleting the source row again puts it back into its
          // Deleted state.
          maketRowInset.AcceptChanges();
          maketRowInset.Delete();
          maketRowFromB.Delete();
        }
        else if (maketRowFromB.RowState == DataRowState.Modified)
        {
          valuesToUpdate.MODES_Makets.AddMODES_MaketsRow(maketRowInset);
          // AcceptChanges turns the current values into the original ones, so the source row
          // becomes Unchanged, which lets SetModified be called on it again below.
          maketRowFromB.AcceptChanges();
          maketRowInset.ItemArray = maketRowFromB.ItemArray;
          maketRowInset.AcceptChanges();
          // SetModified only works on Unchanged rows, which is why AcceptChanges is called just
          // before it on both rows.
          maketRowInset.SetModified();
          maketRowFromB.SetModified();
        }
        else if (maketRowFromB.RowState == DataRowState.Added)
        {
          valuesToUpdate.MODES_Makets.AddMODES_MaketsRow(maketRowInset);
          // SetAdded requires an Unchanged row, so the source row is accepted first and set back
          // to Added after the copy. The target row stays Added because it was never accepted.
          maketRowFromB.AcceptChanges();
          maketRowInset.ItemArray = maketRowFromB.ItemArray;
          maketRowFromB.SetAdded();
        }
      }

      // Unlike MODES_Makets, the remaining tables keep the target row's own id: it is saved before
      // ItemArray overwrites every column and is restored right after.
      foreach (MaketListDataSet.MODES_MaketObjectsRow objectsRowFromB in datavalues.MODES_MaketObjects)
      {
        MaketListDataSet.MODES_MaketObjectsRow objectRowInset = valuesToUpdate.MODES_MaketObjects.NewMODES_MaketObjectsRow();
        if (objectsRowFromB.RowState == DataRowState.Deleted)
        {
          valuesToUpdate.MODES_MaketObjects.AddMODES_MaketObjectsRow(objectRowInset);
          objectsRowFromB.RejectChanges();
          // The id read here is whatever the newly added target row already holds, not the source
          // row's id.
          int id = objectRowInset.id;
          objectRowInset.ItemArray = objectsRowFromB.ItemArray;
          objectRowInset.id = id;
          objectRowInset.AcceptChanges();
          objectRowInset.Delete();
          objectsRowFromB.Delete();
        }
        else if (objectsRowFromB.RowState == DataRowState.Modified)
        {
          valuesToUpdate.MODES_MaketObjects.AddMODES_MaketObjectsRow(objectRowInset);
          objectsRowFromB.AcceptChanges();
          int id = objectRowInset.id;
          objectRowInset.ItemArray = objectsRowFromB.ItemArray;
          objectRowInset.id = id;
          objectRowInset.AcceptChanges();
          objectRowInset.SetModified();
          objectsRowFromB.SetModified();
        }
        else if (objectsRowFromB.RowState == DataRowState.Added)
        {
          valuesToUpdate.MODES_MaketObjects.AddMODES_MaketObjectsRow(objectRowInset);
          objectsRowFromB.AcceptChanges();
          int id = objectRowInset.id;
          objectRowInset.ItemArray = objectsRowFromB.ItemArray;
          objectRowInset.id = id;
          objectsRowFromB.SetAdded();
        }
      }

      // Same steps as for MODES_MaketObjects, including keeping the target row's own id.
      foreach (MaketListDataSet.MODES_MaketsAcceptRow acceptRowFromB in datavalues.MODES_MaketsAccept)
      {
        MaketListDataSet.MODES_MaketsAcceptRow acceptRowInset = valuesToUpdate.MODES_MaketsAccept.NewMODES_MaketsAcceptRow();
        if (acceptRowFromB.RowState == DataRowState.Deleted)
        {
          valuesToUpdate.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(acceptRowInset);
          acceptRowFromB.RejectChanges();
          int id = acceptRowInset.id;
          acceptRowInset.ItemArray = acceptRowFromB.ItemArray;
          acceptRowInset.id = id;
          acceptRowInset.AcceptChanges();
          acceptRowInset.Delete();
          acceptRowFromB.Delete();
        }
        else if (acceptRowFromB.RowState == DataRowState.Modified)
        {
          valuesToUpdate.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(acceptRowInset);
          acceptRowFromB.AcceptChanges();
          int id = acceptRowInset.id;
          acceptRowInset.ItemArray = acceptRowFromB.ItemArray;
          acceptRowInset.id = id;
          acceptRowInset.AcceptChanges();
          acceptRowInset.SetModified();
          acceptRowFromB.SetModified();
        }
        else if (acceptRowFromB.RowState == DataRowState.Added)
        {
          valuesToUpdate.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(acceptRowInset);
          acceptRowFromB.AcceptChanges();
          int id = acceptRowInset.id;
          acceptRowInset.ItemArray = acceptRowFromB.ItemArray;
          acceptRowInset.id = id;
          acceptRowFromB.SetAdded();
        }
      }

      // Same steps as for MODES_MaketObjects, including keeping the target row's own id.
      foreach (MaketListDataSet.MODES_MaketValuesRow valuesRowFromB in datavalues.MODES_MaketValues)
      {
        MaketListDataSet.MODES_MaketValuesRow valuesRowInset = valuesToUpdate.MODES_MaketValues.NewMODES_MaketValuesRow();
        if (valuesRowFromB.RowState == DataRowState.Deleted)
        {
          valuesToUpdate.MODES_MaketValues.AddMODES_MaketValuesRow(valuesRowInset);
          valuesRowFromB.RejectChanges();
          int id = valuesRowInset.id;
          valuesRowInset.ItemArray = valuesRowFromB.ItemArray;
          valuesRowInset.id = id;
          valuesRowInset.AcceptChanges();
          valuesRowInset.Delete();
          valuesRowFromB.Delete();
        }
        else if (valuesRowFromB.RowState == DataRowState.Modified)
        {
          valuesToUpdate.MODES_MaketValues.AddMODES_MaketValuesRow(valuesRowInset);
          valuesRowFromB.AcceptChanges();
          int id = valuesRowInset.id;
          valuesRowInset.ItemArray = valuesRowFromB.ItemArray;
          valuesRowInset.id = id;
          valuesRowInset.AcceptChanges();
          valuesRowInset.SetModified();
          valuesRowFromB.SetModified();
        }
        else if (valuesRowFromB.RowState == DataRowState.Added)
        {
          valuesToUpdate.MODES_MaketValues.AddMODES_MaketValuesRow(valuesRowInset);
          valuesRowFromB.AcceptChanges();
          int id = valuesRowInset.id;
          valuesRowInset.ItemArray = valuesRowFromB.ItemArray;
          valuesRowInset.id = id;
          valuesRowFromB.SetAdded();
        }
      }

      // MODES_ChildMakets is merged last, following the same steps and also keeping the target
      // row's own id.
      foreach (MaketListDataSet.MODES_ChildMaketsRow childsRowFromB in datavalues.MODES_ChildMakets)
      {
        MaketListDataSet.MODES_ChildMaketsRow childsRowInset = valuesToUpdate.MODES_ChildMakets.NewMODES_ChildMaketsRow();
        if (childsRowFromB.RowState == DataRowState.Deleted)
        {
          valuesToUpdate.MODES_ChildMakets.AddMODES_ChildMaketsRow(childsRowInset);
          childsRowFromB.RejectChanges();
          int id = childsRowInset.id;
          childsRowInset.ItemArray = childsRowFromB.ItemArray;
          childsRowInset.id = id;
          childsRowInset.AcceptChanges();
          childsRowInset.Delete();
          childsRowFromB.Delete();
        }
        else if (childsRowFromB.RowState == DataRowState.Modified)
        {
          valuesToUpdate.MODES_ChildMakets.AddMODES_ChildMaketsRow(childsRowInset);
          childsRowFromB.AcceptChanges();
          int id = childsRowInset.id;
          childsRowInset.ItemArray = childsRowFromB.ItemArray;
          childsRowInset.id = id;
          childsRowInset.AcceptChanges();
          childsRowInset.SetModified();
          childsRowFromB.SetModified();
        }
        else if (childsRowFromB.RowState == DataRowState.Added)
        {
          valuesToUpdate.MODES_ChildMakets.AddMODES_ChildMaketsRow(childsRowInset);
          childsRowFromB.AcceptChanges();
          int id = childsRowInset.id;
          childsRowInset.ItemArray = childsRowFromB.ItemArray;
          childsRowInset.id = id;
          childsRowFromB.SetAdded();
        }
      }
    }

  }
}
