/*
 * Keeps a named group of activation tasks in two lists, waiting and finished, and converts the
 * group to and from XML. Save writes a TaskGroup element with a Name attribute and WaitingTasks
 * and FinishedTasks children, each filled with the serialized tasks of its list. Load reads the
 * same shape back, building NormalActivationTask or DailyActivationTask from each element's name.
 * Lookups match on task ID through each task's own IsSameTask and stop at the first hit. Moving a
 * task from waiting to finished takes two calls, RemoveFromWaitingList then AddToFinishedList, and
 * the second one refuses an ID already in the finished list.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;

using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
    public class ActivationTaskGroup
    {
        // Group name
        protected string m_strGroupName = string.Empty;
        // Waiting task list
        protected ArrayList m_WaitingTasksList;
        // Finished (successfully)task list
        protected ArrayList m_FinishedTasksList;

        public string GroupNameProperty
        {
            get
            {
                return m_strGroupName;
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller that adds or removes items changes this
        /// group directly, and Save will write those changes.
        /// </summary>
        public System.Collections.ArrayList WaitingTaskListProperty
        {
            get
            {
                return m_WaitingTasksList;
            }
        }

        /// <summary>
        /// Both constructors create the two lists up front so that Save and Load can iterate and
        /// add to them straight away.
        /// </summary>
        public ActivationTaskGroup()
        {
            m_strGroupName = string.Empty;
            m_WaitingTasksList = new ArrayList();
            m_FinishedTasksList = new ArrayList();
        }

        public ActivationTaskGroup(string strGroupName)
        {
            m_strGroupName = strGroupName;
            m_WaitingTasksList = new ArrayList();
            m_FinishedTasksList = new ArrayList();
        }

        public XmlElement Save(
            XmlDocument xmlDocument
            )
        {
            // A null document gives a null element, so callers must check the result before
            // appending it anywhere.
            if (null == xmlDocument)
            {
                // Invalid parameter(s)...
                return null;
            }

            
            // Create task group node
            XmlElement xmlTaskGroupNode = xmlDocument.CreateElement("TaskGroup");
            xmlTaskGroupNode.SetAttribute("Name", m_strGroupName);

            // Setup waiting task list
            XmlElement waitingTasksNode = xmlDocument.CreateElement("WaitingTasks");
            foreach (BaseActivationTask waitingTask in m_WaitingTasksList)
            {
                // Each += makes the element parse its whole inner XML again with the new task's
                // text added, so every serialized task must be well-formed markup or the
                // assignment throws.
                waitingTasksNode.InnerXml += BaseActivationTask.Serialize(waitingTask);
            }
            xmlTaskGroupNode.AppendChild(waitingTasksNode);

            // Setup finished task list
            XmlElement finishedTasksNode = xmlDocument.CreateElement("FinishedTasks");
            foreach (BaseActivationTask finishedTask in m_FinishedTasksList)
            {
                finishedTasksNode.InnerXml += BaseActivationTask.Serialize(finishedTask);
            }
            xmlTaskGroupNode.AppendChild(finishedTasksNode);

            return xmlTaskGroupNode;
        }

        /// <summary>
        /// The lists are not cleared first, so loading into a group that already holds tasks
        /// appends to them. A null element leaves the group unchanged.
        /// </summary>
        public void Load(XmlElement xmlTaskGroupsNode)
        {
            if (null != xmlTaskGroupsNode)
            {
                m_strGroupName = xmlTaskGroupsNode.GetAttribute("Name");
                // Children other than WaitingTasks and FinishedTasks are skipped. Task elements
                // with any other name are skipped too, and a task whose Deserialize returns null
                // is dropped.
                foreach (XmlElement taskslist in xmlTaskGroupsNode.ChildNodes)
                {
                    if (taskslist.Name == "WaitingTasks")
                    {
                        foreach (XmlElement task in taskslist.ChildNodes)
                        {
                            if (task.Name == "NormalActivationTask")
                            {
                                // The concrete type handed to Deserialize is chosen from the
                                // element name, and the cast matches that choice.
                                NormalActivationTask newTask = (NormalActivationTask)
                                    BaseActivationTask.Deserialize(typeof(NormalActivationTask), task.OuterXml);
                                if (null != newTask)
                                {
                                    m_WaitingTasksList.Add(newTask);
                                }
                            }
                            else if (task.Name == "DailyActivationTask")
                            {
                                DailyActivationTask newTask = (DailyActivationTask)
                                    BaseActivationTask.Deserialize(typeof(DailyActivationTask), task.OuterXml);
                                if (null != newTask)
                                {
                                    m_WaitingTasksList.Add(newTask);
                                }
                            }
                        }
                    }
                    else if (taskslist.Name == "FinishedTasks")
                    {
                        foreach (XmlElement task in taskslist.ChildNodes)
                        {
                            if (task.Name == "NormalActivationTask")
                            {
                                NormalActivationTask newTask = (NormalActivationTask)
                                    BaseActivationTask.Deserialize(typeof(NormalActivationTask), task.OuterXml);
                                if (null != newTask)
                                {
                                    m_FinishedTasksList.Add(newTask);
                                }
                            }
                            else if (task.Name == "DailyActivationTask")
                            {
                                DailyActivationTask newTask = (DailyActivationTask)
                                    BaseActivationTask.Deserialize(typeof(DailyActivationTask), task.OuterXml);
                                if (null != newTask)
                                {
                                    m_FinishedTasksList.Add(newTask);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the task in waiting list
        /// </summary>
        /// <param name="strTaskID">Task ID</param>
        /// <returns>Type: BaseActivationTask -- found a task in waiting list; null -- none task is match with the specific task ID</returns>
        public BaseActivationTask GetWaitingTaskByID(string strTaskID)
        {
            // A null or empty ID returns null without scanning the list. When several tasks share
            // an ID, only the first one in list order is returned.
            BaseActivationTask foundTask = null;
            if ((null != m_WaitingTasksList) &&
                !(string.IsNullOrEmpty(strTaskID)))
            {
                foreach (BaseActivationTask task in m_WaitingTasksList)
                {
                    if (task.IsSameTask(strTaskID))
                    {
                        foundTask = task;
                        break;
                    }
                }
            }
            return foundTask;
        }

        /// <summary>
        /// Get the task in finished list
        /// </summary>
        /// <param name="strTaskID">Task ID</param>
        /// <returns>Type: BaseActivationTask -- found a task in finished list; null -- none task is match with the specific task ID</returns>
        public BaseActivationTask GetFinishedTaskByID(string strTaskID)
        {
            BaseActivationTask foundTask = null;
            if ((null != m_FinishedTasksList) &&
                !(string.IsNullOrEmpty(strTaskID)))
            {
                foreach (BaseActivationTask task in m_FinishedTasksList)
                {
                    if (task.IsSameTask(strTaskID))
                    {
                        foundTask = task;
                        break;
                    }
                }
            }
            return foundTask;
        }

        /// <summary>
        /// Test if this task in both waiting and finished tasks list or not
        /// </summary>
        /// <param name="strTaskID"></param>
        /// <returns></returns>
        public bool IsSameTask(string strTaskID)
        {
            // Returns true when the ID is found in either list. The finished list is searched only
            // when the waiting list has no match.
            bool bInTheList = false;
            if (null == GetWaitingTaskByID(strTaskID))
            {
                bInTheList = (null == GetFinishedTaskByID(strTaskID)) ? false : true;
            }
            else
            {
                bInTheList = true;
            }
            return bInTheList;
        }

        /// <summary>
        /// Remove task with the specific task ID out from the waiting list
        /// </summary>
        /// <param name="strTaskID">Task ID</param>
        /// <returns>Type: true -- remove the task; false -- not remove the task</returns>
        public bool RemoveFromWaitingList(string strTaskID)
        {
            bool bRemove = false;

            // The task is only remembered inside the loop and removed after it ends, because
            // changing an ArrayList while foreach is enumerating it makes the next step throw
            // InvalidOperationException.
            BaseActivationTask removeTask = null;
            if (null != m_WaitingTasksList)
            {
                foreach (BaseActivationTask task in m_WaitingTasksList)
                {
                    if (task.IsSameTask(strTaskID))
                    {
                        removeTask = task;
                        bRemove = true;
                        break;
                    }
                }
            }
            if (null != removeTask)
            {
                // Only the first matching task is removed; any later task with the same ID stays
                // in the waiting list.
                m_WaitingTasksList.Remove(removeTask);
            }

            return bRemove;
        }

        public bool AddToFinishedList(BaseActivationTask newTask)
        {
            // Returns true when the task was appended and false when a task with the same ID is
            // already in the finished list. The waiting list is not checked.
            bool bIsInTasks = false;

            System.Diagnostics.Debug.Assert(null != m_FinishedTasksList);
            if (null != m_FinishedTasksList)
            {
                if (!bIsInTasks)
                {
                    // Test if the task is in finished list
                    foreach (BaseActivationTask task in m_FinishedTasksList)
                    {
                        if (task.IsSameTask(newTask.TaskIDProperty))
                        {
                            bIsInTasks = true;
                            break;
                        }
                    }
                }

                if (!bIsInTasks)
                {
                    // Add to finished task list if not exist
                    m_FinishedTasksList.Add(newTask);
                }
            }

            return !bIsInTasks;
        }
    }
}
