/*
 * Writes parameter values of objects back into row-based datasets along two paths. ApplyMaketDs
 * merges values from a MaketListDataSet into a DataDataSet limited to one layer, matching rows by
 * VarValDicKey and adding, updating or deleting them. ProcessObject copies a source object's
 * parameters onto a target object in ModesStorageExtended: FillValueCellMatrix lays out the
 * target's values as two rows per layer, SetChanges overwrites the target rows with source values,
 * SparceMatrix flags the columns that must be stored, and AdjustDbValues turns those flags into
 * DeletePoint, UpdatePoint and InsertPoint calls. Those three look rows up in
 * storageExtended.VarValuesDic, keyed by time, layer, object, parameter and source, and add new
 * rows to the ModesStorage table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;
using System.Data;

namespace Modes.BusinessLogic
{
	/// <summary>
	/// Обеспечивает работу с табличными данными приложения Modes
	/// </summary>
	/// 
	public partial class ManagerModel : IManagerModel
	{
		/// <summary>
		/// Merges maket values for the accepted objects into dbValues for one layer. Rows outside
		/// that layer (and outside that source, when one is given) are dropped first. Matching rows
		/// are then updated in place, missing ones are added, and leftover rows of accepted objects
		/// are deleted. Only the keys of objsToAccept are consulted.
		/// </summary>
		private void ApplyMaketDs(MaketListDataSet maket, DataDataSet dbValues, int idLayer,
			int idUser, Dictionary<int, int> objsToAccept, ValueSource? source, IEnumerable<IGenObject> flatObjList2Accept)
		{
			// ToDictionary throws if two objects share an IdInner; the dictionary is used to reach
			// each object's VarParams by id.
			var objDic = flatObjList2Accept.ToDictionary(n => n.IdInner);
			DataDataSet.MODES_VarValRow[] toDel2;
			// With a source, a row survives only if it is in idLayer and has that source; without
			// one, only the layer is checked.
			if (source != null)
			{
				toDel2 = dbValues.MODES_VarVal.Where(n =>
					!(n.idLayer == idLayer && (ValueSource)n.idSource == source)).ToArray();
			}
			else
			{
				toDel2 = dbValues.MODES_VarVal.Where(n => n.idLayer != idLayer).ToArray();
			}

			// The rows were copied into an array so the table is not changed while being
			// enumerated. Removing them takes them out of the table instead of marking them
			// deleted, so they play no part in the matching below.
			foreach (var row in toDel2)
			{
				dbValues.MODES_VarVal.RemoveMODES_VarValRow(row);
			}

			// Indexes the surviving rows by object and then by full key; dic.Add throws if two
			// rows share time, layer, object, parameter and source.
			var groups = dbValues.MODES_VarVal.GroupBy(n => n.idObject);
			var groupDic = new Dictionary<int, Dictionary<VarValDicKey, Modes.DataAccess.DataDataSet.MODES_VarValRow>>();
			foreach (var group in groups)
			{
				var dic = new Dictionary<VarValDicKey, Modes.DataAccess.DataDataSet.MODES_VarValRow>();
				foreach (var row in group)
				{
					var key = new VarValDicKey() {
						Dt = row.dt,
						IdLayer = row.idLayer,
						IdObject = row.idObject,
						IdParam = row.idParam,
						Source = (ValueSource)row.idSource
					};
					dic.Add(key, row);
				}
				groupDic.Add(group.Key, dic);
			}

			// The enumerator is driven by hand with disposal in finally, so it is released even if
			// a step inside the loop throws.
			var e = maket.MODES_MaketValues.GetEnumerator();
			try
			{
				while (e.MoveNext())
				{
					MaketListDataSet.MODES_MaketValuesRow row = e.Current;
					if (!objsToAccept.ContainsKey(row.idObject))
						continue;

					// When a source filter is given, a maket row of another source is ignored;
					// with null, all sources pass.
					if (source != null && row.idSource != (int)source.Value)
						continue;

					// A DontEditInUI parameter's maket row is used only when the maket holds a
					// value or a manual mark for the same key; otherwise the row is skipped.
					if (IsDontEditInUIParam(objDic, row.idObject, row.idParam))
					{
						bool hasData = DontEditInUIParamHasData(maket, row);
						if (!hasData)
							continue;
					}

					Dictionary<VarValDicKey, Modes.DataAccess.DataDataSet.MODES_VarValRow> dic;
					if (groupDic.TryGetValue(row.idObject, out dic))
					{
						// The layer in the key comes from the idLayer argument rather than from
						// the maket row, so maket values of any layer map onto the target layer's
						// rows.
						var key = new VarValDicKey() {
							Dt = row.dt,
							IdLayer = idLayer,
							IdObject = row.idObject,
							IdParam = row.idParam,
							Source = (ValueSource)row.idSource
						};

						Modes.DataAccess.DataDataSet.MODES_VarValRow dbRow;
						// A matched row is rewritten only if its value differs. It is then taken
						// out of the index, so that only unmatched rows remain for the delete
						// pass.
						if (dic.TryGetValue(key, out dbRow))
						{
							if (row.value != dbRow.value)
								UpdateDbPoint(dbRow, row.value, idUser);
							dic.Remove(key);
						}
						else
							AddDbPoint(dbValues, row, idLayer, idUser);
					}
					else
						AddDbPoint(dbValues, row, idLayer, idUser);
				}
			}
			finally
			{
				var disp = e as IDisposable;
				if (disp != null)
					disp.Dispose();
			}
			// Anything still indexed had no counterpart in the maket. It is marked deleted only
			// for accepted objects whose parameter is known. A DontEditInUI parameter's row is
			// kept unless the parameter itself holds a value or a manual point.
			var dt = groupDic.SelectMany(n => n.Value.Select(k => k.Value)).ToArray();
			foreach (var rowToDel in dt)
			{
				if (objsToAccept.ContainsKey(rowToDel.idObject))
				{
					IGenObject obj;
					if (objDic.TryGetValue(rowToDel.idObject, out obj))
					{
						var varParam = obj.VarParams.FirstOrDefault(n => n.Id == rowToDel.idParam);
						if (varParam != null)
							if (varParam.DontEditInUI)
							{
								bool hasData = HasMaketData(varParam);
								if (hasData)
								{
									rowToDel.Delete();
								}
							}
							else
							{
								rowToDel.Delete(); 
							}
					}
				}
			}
		}

		/// <summary>
		/// Finds every maket row with the same layer, time, object, parameter and source as
		/// maketRow (maketRow itself included). Returns true at the first one that has a non-null
		/// value or a manual flag set; a null manual flag counts as not manual.
		/// </summary>
		private static bool DontEditInUIParamHasData(Modes.DataAccess.MaketListDataSet maket, Modes.DataAccess.MaketListDataSet.MODES_MaketValuesRow maketRow)
		{
			var varPpoints = maket.MODES_MaketValues.Where(n =>
				n.idLayer == maketRow.idLayer && n.dt == maketRow.dt && n.idObject == maketRow.idObject && n.idParam == maketRow.idParam && n.idSource == maketRow.idSource).ToArray();
			bool hasData = false;
			for (int i = 0; i < varPpoints.Length; i++)
			{
				if (varPpoints[i].value != null || (!varPpoints[i].IsmanualNull() && varPpoints[i].manual))
				{
					hasData = true;
					break;
				} 
			}
			return hasData;
		}

		/// <summary>
		/// Returns the DontEditInUI flag of the object's parameter; an unknown object id or
		/// parameter id yields false.
		/// </summary>
		private bool IsDontEditInUIParam(Dictionary<int,IGenObject> objDic, int idInner, int idParam)
		{
			IGenObject obj;
			if (objDic.TryGetValue(idInner, out obj))
			{
				var varParam = obj.VarParams.FirstOrDefault(n => n.Id == idParam);
				if (varParam != null)
					return varParam.DontEditInUI;
				else
					return false;
			}
			else
				return false;
		}

		/// <summary>
		/// True as soon as any point has a value or a manual edit; a parameter with zero points
		/// gives false.
		/// </summary>
		private bool HasMaketData(IVarParam param)
		{
			for (int i = 0; i < param.PointCount; i++)
			{
				object vall;
				bool manual;
				vall = param.GetValue(i);
				manual = param.IsManualyEdited(i);

				if (vall != null || manual)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Copies time, parameter, source, manual flag and value from the maket row, but stamps the
		/// given layer and user.
		/// </summary>
		private void AddDbPoint(DataDataSet dbValues, MaketListDataSet.MODES_MaketValuesRow maketRow,
			int idLayer, int idUser)
		{
			var row = dbValues.MODES_VarVal.NewMODES_VarValRow();
				row.dt = maketRow.dt;
				row.idLayer = idLayer;
				row.idObject = maketRow.idObject;
				row.idParam = maketRow.idParam;
				row.idSource = maketRow.idSource;
				row.manual = maketRow.manual;
				row.user = idUser;
				row.value = maketRow.value;
			dbValues.MODES_VarVal.AddMODES_VarValRow(row);
		}

		/// <summary>
		/// Only the value and the user change; the manual flag is left as it was.
		/// </summary>
		private void UpdateDbPoint(DataDataSet.MODES_VarValRow targetRow, string newValue, int idUser)
		{
			targetRow.value = newValue;
			targetRow.user = idUser;
		}

		/// <summary>
		/// Copies one source object's parameter values onto the target object's rows in
		/// storageExtended. Each parameter pair, matched by name, gets a cell matrix; change points
		/// are flagged per parameter, and the flags are merged across all parameters before
		/// AdjustDbValues writes rows.
		/// </summary>
		private void ProcessObject(IGenObject sourceObj, GenObject targetObj, int idlayerSource,
			int idlayerTarget, bool sourceFromEditLayer, ModesStorageExtended storageExtended, DateTime date, int idUser,
			ValueSource outputSource, bool hasStationData, bool keepComment = false)
		{
			var idSourceTask = storageExtended.LayersDic[idlayerSource].idTask;
			// Task ids 0, 1 and 2 map to Vsvgo, Rsv and Ou; any other id throws
			// NotSupportedException.
			var sourceTask = idSourceTask == 0 ? Modes.ModesTaskType.Vsvgo : (idSourceTask == 1 ? ModesTaskType.Rsv : idSourceTask == 2 ? ModesTaskType.Ou : throw new NotSupportedException());
			var idTargetTask = storageExtended.LayersDic[idlayerTarget].idTask;
			var targetTask = idTargetTask == 0 ? Modes.ModesTaskType.Vsvgo : (idTargetTask == 1 ? ModesTaskType.Rsv : idTargetTask == 2 ? ModesTaskType.Ou : throw new NotSupportedException());

			// A source read from the edit layer keeps its current task setting; otherwise it is
			// switched to its own layer's task, like the target.
			if (!sourceFromEditLayer)
			sourceObj.SetVarParametersToTask(sourceTask);
			targetObj.SetVarParametersToTask(targetTask);


			var targetLayer = storageExtended.Layers.Single(n => n.Id == idlayerTarget);
			// Index of the target layer's Modes row in the matrices built by FillValueCellMatrix;
			// its ImportFile row is the one below. Example: with 3 layers and the target at
			// position 1, 6 - 3 = 3. Single throws unless exactly one layer has the id.
			int targetLayerIndex = (storageExtended.Layers.Count * 2) - ((storageExtended.Layers.IndexOf(targetLayer) * 2) + 1);

			List<IVarParam> varParamListSource = new List<IVarParam>();
			List<IVarParam> varParamListTarget = new List<IVarParam>();

			var valueCellMatrixList = new List<ValueCell[,]>();
			var valueMatrixBList = new List<bool[,]>();
			foreach (IVarParam sourceParam in sourceObj.VarParams)
			{
				// Source parameters without a same-named target parameter are skipped.
				IVarParam targetParam = targetObj.GetVarParam(sourceParam.Name);
				if (targetParam != null)
				{
					ValueCell[,] valueCellMatrix = FillValueCellMatrix(targetParam, storageExtended.Layers);
					SetChanges(valueCellMatrix, sourceParam, sourceFromEditLayer, idlayerSource,
						targetLayerIndex, storageExtended, outputSource, hasStationData);
					var m = GetObjMatrix(valueCellMatrix);
					var b = SparceMatrix (m, targetLayerIndex, sourceFromEditLayer, outputSource, hasStationData);
					// varParamListSource collects the target's parameters and varParamListTarget
					// the source's. AdjustDbValues receives them in that order, so there varParam
					// is the target's parameter and sourceParam the source's.
					varParamListSource.Add(targetParam);
					varParamListTarget.Add(sourceParam);
					valueCellMatrixList.Add(valueCellMatrix);
					valueMatrixBList.Add(b);
				}
			}
			// Checks the bottom row, which holds the first layer's Modes values, across all
			// parameters. If no flagged cell there holds a value, every flag in that row is
			// cleared, so the merge below cannot spread save points into it.
			bool lastRowHasData = false;
			for (int k = 0; k < valueMatrixBList.Count; k++)
			{
				var b = valueMatrixBList[k];
				var m = valueCellMatrixList[k];
				var rows = m.GetLength(0);
				var cols = m.GetLength(1);
				for (int col = 0; col < cols; col++)
				{
					if (b[rows - 1, col] && m[rows - 1, col].Value != null)
					{
						lastRowHasData = true;
						break;
					}
				}
				if (lastRowHasData)
					break;
			}
			if (!lastRowHasData)
			{
				for (int k = 0; k < valueMatrixBList.Count; k++)
				{
					var b = valueMatrixBList[k];
					var m = valueCellMatrixList[k];
					var rows = m.GetLength(0);
					var cols = m.GetLength(1);
					for (int col = 0; col < cols; col++)
					{
						if (b[rows - 1, col])
							b[rows - 1, col] = false;
					}
				}
			}
			// Merges flags: each flagged (row, column) not yet seen in prf is set in every matrix
			// wide enough to have that column. A change point in one parameter therefore forces a
			// save point at the same position in all of them. Example: if A flags column 3 and B
			// does not, B gets column 3 flagged too.
			if (valueMatrixBList.Count > 0)
			{
				var j = valueMatrixBList.Max(n => n.GetLength(1));
				var rows = valueMatrixBList[0].GetLength(0);
				var cols = varParamListSource.Count;
				bool[,] prf = new bool[rows, j];
				for (int i = 0; i < cols; i++)
				{
					var jj = valueMatrixBList[i].GetLength(1);
					for (int m = 0; m < rows; m++)
					{
						for (int n = 0; n < jj; n++)
						{
							if (valueMatrixBList[i][m, n] && !prf[m, n])
							{
								for (int k = 0; k < cols; k++)
								{
									var jg = valueMatrixBList[k].GetLength(1);
									if (n < jg)
									{
										if (!valueMatrixBList[k][m, n])
										{
											valueMatrixBList[k][m, n] = true;
										}
									}
								}
								prf[m, n] = true;
							}
						}
					}
				}
				// Each parameter is written with the merged flags.
				for (int i = 0; i < varParamListSource.Count; i++)
				{
						var target = valueCellMatrixList[i];
						var b = valueMatrixBList[i];
						var sourceParam = varParamListSource[i];
						var targetParam = varParamListTarget[i];
						AdjustDbValues(target, b, storageExtended, targetObj, sourceParam, targetParam,
							date, idUser, idlayerTarget, outputSource, keepComment, targetLayerIndex, sourceFromEditLayer, hasStationData);
				}
			}
		}

		/// <summary>
		/// Turns flags into storage writes for the allowed rows. A flagged cell is updated if it is
		/// already a stored point and inserted otherwise; an unflagged stored point is deleted; an
		/// unflagged cell that is not stored is left alone. The allowed rows are chosen as in
		/// SparceMatrix.
		/// </summary>
		private void AdjustDbValues(ValueCell[,] cellMatrix, bool[,] b, ModesStorageExtended storageExtended, IGenObject genObj,
			IVarParam varParam, IVarParam sourceParam, DateTime date, int idUser, int idTargetLayer,
			ValueSource outputSource, bool keepComment, int targetLayerIndex, bool sourceFromEditLayer, bool hasStationData)
		{
			var rows = cellMatrix.GetLength(0);
			var cols = cellMatrix.GetLength(1);
			var allowedRowIndecies = new Dictionary<int, int>();
			// From the edit layer only one row is written: the Modes row, or the ImportFile row
			// when output is Both. Otherwise the Modes row is written unless output is Both
			// without station data, and the ImportFile row is added for Both.
			if (sourceFromEditLayer)
			{
				var l = targetLayerIndex;
				if (outputSource != ValueSource.Both)
				{
					allowedRowIndecies.Add(l, l);
				}
				else
				{
					l--;
					allowedRowIndecies.Add(l, l);
				}
			}
			else
			{
				var l = targetLayerIndex;
				if (outputSource != ValueSource.Both || hasStationData)
					allowedRowIndecies.Add(l, l);
				l--;
				if (outputSource == ValueSource.Both)
					allowedRowIndecies.Add(l, l);
			}

			for (int i = 0; i < rows; i++)
			{
				if (allowedRowIndecies.ContainsKey(i))
					for (int j = 0; j < cols; j++)
					{
						if (!b[i, j])
						{
							if (cellMatrix[i, j].IsDbPoint)
								DeletePoint(genObj, varParam, cellMatrix[i, j], j, date, storageExtended, idTargetLayer, outputSource);
						}
						else
						{
							if (cellMatrix[i, j].IsDbPoint)
								UpdatePoint(genObj, varParam, sourceParam, cellMatrix[i, j], j, date, storageExtended, idUser, idTargetLayer, outputSource, keepComment);
							else
								InsertPoint(genObj, varParam, sourceParam, cellMatrix[i, j], j, date, storageExtended, idUser, idTargetLayer, outputSource);
						}
					}
			}
		}

		private void DeletePoint(IGenObject genObj, IVarParam varParam, ValueCell cell,
			int index, DateTime date, ModesStorageExtended storageExtended, int idTargetLayer, ValueSource outputSource)
		{
			// The point's time is date converted to local time, shifted by Step seconds per point
			// index, then converted back. Example: Step 3600 and index 2 give two hours after
			// date.
			var dt =
				TimeConverter.LocalHqToSystemEx(
					TimeConverter.SystemToLocalHqEx(date).AddSeconds(varParam.Step * index));

			// The key takes the cell's layer and source, so the row found is the one that matrix
			// row stands for.
			var key = new VarValDicKey()
			{
				Dt = dt,
				IdLayer = cell.IdLayer,
				IdObject = genObj.IdInner,
				IdParam = varParam.Id,
				Source = cell.Source
			};

			ModesStorageDataSet.MODES_VarValRow dbRow;
			// A missing row is ignored; Delete marks the row deleted, or drops it outright if it
			// was only just added.
			if (storageExtended.VarValuesDic.TryGetValue(key, out dbRow))
			{
					dbRow.Delete();
			}
		}

		private void UpdatePoint(IGenObject genObj, IVarParam varParam, IVarParam sourceParam,
			ValueCell cell, int index, DateTime date, ModesStorageExtended storageExtended, int idUser, int idTargetLayer,
			ValueSource outputSource, bool keepComment = false)
		{
			// The time and key are built as in DeletePoint; nothing happens if no stored row
			// matches.
			var dt =
				TimeConverter.LocalHqToSystemEx(
					TimeConverter.SystemToLocalHqEx(date).AddSeconds(varParam.Step * index));

			var key = new VarValDicKey()
			{
				Dt = dt,
				IdLayer = cell.IdLayer,
				IdObject = genObj.IdInner,
				IdParam = varParam.Id,
				Source = cell.Source
			};

			ModesStorageDataSet.MODES_VarValRow dbRow;
			if (storageExtended.VarValuesDic.TryGetValue(key, out dbRow))
			{
				SetVarValue(varParam, index, dbRow, cell.Value, idUser);

				// The manual flag and user change only when the flag differs.
				if (dbRow.manual != cell.IsManual)
				{
					dbRow.manual = cell.IsManual;
					dbRow.user = idUser;
				}

				// Comments are handled only when the row is in the Modified state. With
				// keepComment, a non-blank source comment that differs replaces the stored one;
				// otherwise any non-blank stored comment is cleared. Either change stamps the
				// user.
				if (dbRow.RowState == DataRowState.Modified)
				{
					if (keepComment)
					{
						var comment = sourceParam.GetComment(index);
						if (!string.IsNullOrWhiteSpace(comment) && dbRow.comment != comment)
						{
							dbRow.comment = comment;
							dbRow.user = idUser;
						}
					}
					else
					{
						if (!string.IsNullOrWhiteSpace(dbRow.comment))
						{
							dbRow.comment = null;
							dbRow.user = idUser;
						}
					}
				}
			}
		}

		private void InsertPoint(IGenObject genObj, IVarParam varParam, IVarParam sourceParam,
			ValueCell cell, int index, DateTime date, ModesStorageExtended storageExtended, int idUser, int idTargetLayer,
			ValueSource outputSource)
		{
			// The time is built as in DeletePoint.
			var dt =
				TimeConverter.LocalHqToSystemEx(
					TimeConverter.SystemToLocalHqEx(date).AddSeconds(varParam.Step * index));

			var key = new VarValDicKey()
			{
				Dt = dt,
				IdLayer = cell.IdLayer,
				IdObject = genObj.IdInner,
				IdParam = varParam.Id,
				Source = cell.Source
			};

			// The comment comes from the source parameter at the same index; it is assigned after
			// cell.Comment, so it is the one stored.
			var comment = sourceParam.GetComment(index);
			var newRow = storageExtended.ModesStorage.MODES_VarVal.NewMODES_VarValRow();
			SetVarValue(varParam, index, newRow, cell.Value, idUser);
			newRow.manual = cell.IsManual;

			newRow.idLayer = cell.IdLayer;
			newRow.idObject = genObj.IdInner;
			newRow.idParam = varParam.Id;
			newRow.idSource = (byte)cell.Source;
			newRow.dt = dt;
			newRow.comment = cell.Comment;
			newRow.user = idUser;
			newRow.comment = comment;

			storageExtended.ModesStorage.MODES_VarVal.AddMODES_VarValRow(newRow);
		}

		/// <summary>
		/// Copies only the values into a matrix of the same shape, for the comparisons in
		/// SparceMatrix.
		/// </summary>
		private object[,] GetObjMatrix(ValueCell[,] cellMatrix)
		{
			var rows = cellMatrix.GetLength(0);
			var cols = cellMatrix.GetLength(1);

			var m = new object[rows, cols];

			for (int i = 0; i < rows; i++)
			{
				for (int j = 0; j < cols; j++)
				{
					m[i, j] = cellMatrix[i, j].Value;
				}
			}

			return m;
		}

		/// <summary>
		/// Writes the source parameter's values and manual flags into the target rows of the
		/// matrix. targetLayerIndex is a by-value parameter, so decrementing it selects the
		/// ImportFile row only within this method. The column count comes from the matrix, so
		/// source points are read at the target's point indices.
		/// </summary>
		private void SetChanges(ValueCell[,] cellMatrix, IVarParam sourceParam, bool sourceFromEditLayer, int idlayerSource,
			int targetLayerIndex, ModesStorageExtended storageExtended, ValueSource outputSource, bool hasStationData)
		{
			var rows = cellMatrix.GetLength(0);
			var cols = cellMatrix.GetLength(1);

			if (sourceFromEditLayer)
			{
				if (outputSource == ValueSource.Both)
				{
					targetLayerIndex--;
				}
				for (int colIndex = 0; colIndex < cols; colIndex++)
				{
					var manual = sourceParam.IsManualyEdited(colIndex);
					var value = sourceParam.GetValue(colIndex);

					cellMatrix[targetLayerIndex, colIndex].IsManual = manual;
					cellMatrix[targetLayerIndex, colIndex].Value = value;
				}
			}
			else
			{
				// Outside the edit layer, the source is reset to its layer's offset. Its Modes
				// values go into the Modes row only when there is station data, and its ImportFile
				// values go into the row below only for Both. With neither condition, the matrix
				// keeps the target's values.
				var localOffset = storageExtended.LayersDic[idlayerSource].localOffSet;
				if (hasStationData)
				{
					sourceParam.ResetEditValuesToLayer(localOffset, ValueSource.Modes);
					for (int colIndex = 0; colIndex < cols; colIndex++)
					{
						var manual = sourceParam.IsManualyEdited(colIndex);
						var value = sourceParam.GetValue(colIndex);

						cellMatrix[targetLayerIndex, colIndex].IsManual = manual;
						cellMatrix[targetLayerIndex, colIndex].Value = value;
					}
				}
				if (outputSource == ValueSource.Both)
				{
					sourceParam.ResetEditValuesToLayer(localOffset, ValueSource.ImportFile);
					targetLayerIndex--;
					for (int colIndex = 0; colIndex < cols; colIndex++)
					{
						var manual = sourceParam.IsManualyEdited(colIndex);
						var value = sourceParam.GetValue(colIndex);

						cellMatrix[targetLayerIndex, colIndex].IsManual = manual;
						cellMatrix[targetLayerIndex, colIndex].Value = value;
					}
				}
			}
		}

		/// <summary>
		/// True if any cell in the given row is a stored point; a row with no columns gives false.
		/// </summary>
		private bool RowHasDbData(ValueCell[,] cellMatrix, int row)
		{
			var cols = cellMatrix.GetLength(1);
			for (int i = 0; i < cols; i++)
			{
				if (cellMatrix[row, i].IsDbPoint)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Builds two rows per layer, filled from the bottom up: layer k's Modes values go to row
		/// 2n-1-2k and its ImportFile values to the row above. Example with 2 layers: layer 0 uses
		/// rows 3 and 2, and layer 1 uses rows 1 and 0. Each cell records the value, manual flag
		/// and comment read after resetting the parameter to that layer and source.
		/// </summary>
		private ValueCell[,] FillValueCellMatrix(IVarParam varParam, IList<Modes.ModesLayer> layers)
		{
			var layersCount = layers.Count * 2;
			ValueCell[,] cellMatrix = new ValueCell[layersCount, varParam.PointCount];

			var index = layersCount - 1;
			foreach (var layer in layers)
			{
				varParam.ResetEditValuesToLayer(layer.OffsetLocal, ValueSource.Modes);
				for (int i = 0; i < varParam.PointCount; i++)
				{
					var pnt = varParam.GetPointInfo(i, ValueSource.Modes, layer.OffsetLocal);
					var manual = varParam.IsManualyEdited(i);
					var value = varParam.GetValue(i);
					var comment = varParam.GetComment(i);
					var isDbPoint = false;
					// A cell counts as a stored point only when the point info reports a real
					// point at exactly this layer's offset with this source.
					if (pnt.IsRealPoint && pnt.LayerOffset == layer.OffsetLocal && pnt.PointSource == ValueSource.Modes)
					{
						isDbPoint = true;
					}

					var cell = new ValueCell()
					{
						IdLayer = layer.Id,
						IsManual = manual,
						IsDbPoint = isDbPoint,
						Source = ValueSource.Modes,
						Value = value,
						Comment = comment
					};

					cellMatrix[index, i] = cell;
				}
				index--;

				varParam.ResetEditValuesToLayer(layer.OffsetLocal, ValueSource.ImportFile);
				for (int i = 0; i < varParam.PointCount; i++)
				{
					var pnt = varParam.GetPointInfo(i, ValueSource.ImportFile, layer.OffsetLocal);
					var manual = varParam.IsManualyEdited(i);
					var value = varParam.GetValue(i);
					var comment = varParam.GetComment(i);
					var isDbPoint = false;
					if (pnt.IsRealPoint && pnt.LayerOffset == layer.OffsetLocal && pnt.PointSource == ValueSource.ImportFile)
					{
						isDbPoint = true;
					}

					var cell = new ValueCell()
					{
						IdLayer = layer.Id,
						IsManual = manual,
						IsDbPoint = isDbPoint,
						Source = ValueSource.ImportFile,
						Value = value,
						Comment = comment
					};

					cellMatrix[index, i] = cell;
				}
				index--;
			}
			return cellMatrix;
		}

		/// <summary>
		/// Flags, in the allowed rows only, the columns where a value must be stored: the first
		/// column and every column whose value differs from its left neighbour. Example: row values
		/// 5, 5, 7, 7, null give true, false, true, false, true. All other rows stay false.
		/// </summary>
		private bool[,] SparceMatrix(object[,] m, int targetLayerIndex,
			bool sourceFromEditLayer, ValueSource outputSource, bool hasStationData)
		{
			var rows = m.GetLength(0);
			var cols = m.GetLength(1);

			var allowedRowIndecies = new Dictionary<int, int>();

			if (sourceFromEditLayer)
			{
				if (outputSource != ValueSource.Both)
				{
					allowedRowIndecies.Add(targetLayerIndex, targetLayerIndex);
				}
				else
				{
					targetLayerIndex--;
					allowedRowIndecies.Add(targetLayerIndex, targetLayerIndex);
				}
			}
			else
			{
				if (outputSource == ValueSource.Both)
				{
					if (hasStationData)
					{
						allowedRowIndecies.Add(targetLayerIndex, targetLayerIndex);
					}
					targetLayerIndex--;
					allowedRowIndecies.Add(targetLayerIndex, targetLayerIndex);
				}
				else
				{
					allowedRowIndecies.Add(targetLayerIndex, targetLayerIndex);
				}
			}

			var b = new bool[rows, cols];

			for (int i = rows - 1; i >= 0; i--)
			{
				var allowed = allowedRowIndecies.ContainsKey(i);

				for (int j = 0; j < cols; j++)
				{
					if (allowed)
					{
						bool need2Save = Need2Save(m, i, j);

						if (need2Save)
						{
							b[i, j] = true;
						}
					}
					else
					{
						b[i, j] = false;
					}
				}
			}
			return b;
		}


		/// <summary>
		/// Column 0 is always saved; a later column is saved when it differs from the cell to its
		/// left, with nulls compared through ValuesAreEqual.
		/// </summary>
		private bool Need2Save(object[,] m, int row, int col)
		{
			var rows = m.GetLength(0);
			var cols = m.GetLength(1);

			bool ret;

			if (col == 0)
			{
				//крайнее левое значение
				ret = true;
			}
			else
				if (!ValuesAreEqual(m[row, col - 1], m[row, col]))
				{
					ret = true;
				}
				else
				{
					ret = false;
				}
			return ret;
		}

		/// <summary>
		/// Two nulls are equal, and a null never equals a non-null. Otherwise firstVal.Equals
		/// decides, so boxed values of different types, such as int 5 and double 5.0, compare
		/// unequal.
		/// </summary>
		public static bool ValuesAreEqual(object firstVal, object secondVal)
		{
			if (firstVal != null)
			{
				if (firstVal.Equals(secondVal))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				if (secondVal != null)
				{
					return false;
				}
				else
				{
					return true;
				}
			}
		}
		/// <summary>
		/// Switches every object's parameters to Rsv or Ou when targetIdTask matches one of them;
		/// any other id leaves the objects unchanged, and an empty array does nothing.
		/// </summary>
		private static void SetParametersToTask(int targetIdTask, GenObject[] tmpLst)
		{
			foreach (var item in tmpLst)
			{
				switch (targetIdTask)
				{
					case (int)ModesTaskType.Rsv:
						item.SetVarParametersToTask(ModesTaskType.Rsv);
						break;
					case (int)ModesTaskType.Ou:
						item.SetVarParametersToTask(ModesTaskType.Ou);
						break;
				}
			}
		}
	}
}
