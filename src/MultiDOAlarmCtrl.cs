/*
 * Shows a module's digital outputs as a tree and drives them: each output's on/off state, whether
 * an analog-input alarm is routed to it, and which mapped alarms are active. The constructor sizes
 * the shared alarm tables from the module's AI and DO channel counts, adds one tree node per
 * output and reads the alarm-to-output routing. Each UpdateMultiDOAlarmStatus call then reads and
 * redraws either the outputs or the power-on or safe masks, depending on the checked radio button.
 * UpdateAlarmMap supplies the high and low alarm settings that mark alarm outputs. Clicking a node
 * parses its text back into a channel number, so the node text formats are a contract between
 * drawing and event code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;




using System.Reflection;

namespace LANNOTRA
{
    public class MultiDOAlarmCtrl : UserControl
    {
        /// <summary>
        /// Root node "DO/Alarm" holds one child per output; each alarm output gets grandchildren
        /// for the AI alarms routed to it.
        /// </summary>
        private TreeView doAlarmView;
        private RadioButton rdoSA;
        private RadioButton rdoPO;
        private RadioButton rdoDO;
        private Button btnSetSafeValue;
        private Button btnSetPowerOn;
        private ImageList imgList;
        private IContainer components = null;

        /// <summary>
        /// Module handle; its channel counts size every array here, and all protocol calls go
        /// through it.
        /// </summary>
        CIO gIO;
        /// <summary>
        /// Static, so these tables are shared by every instance and are replaced whenever another
        /// control is constructed.
        /// </summary>
        public static AI_AlarmStruc[] loAlarmStruct;
        public static AI_AlarmStruc[] hiAlarmStruct;
        /// <summary>
        /// One entry per DO channel, indexed by output number.
        /// </summary>
        public static DO_AlarmMap[] doAlarmMap;
        /// <summary>
        /// The tree's first node, cached by InitDO; all per-output nodes are its children, in
        /// channel order.
        /// </summary>
        TreeNode rootNode;
        byte[] doBit;
        byte[] do_Only;
        byte[] useChTypeCode;
        /// <summary>
        /// One byte per DO channel, 1 when that output is set in the module's power-on mask.
        /// </summary>
        public byte[] powerOnBit;
        public byte[] safeBit;

        /// <summary>
        /// Cache of the last mask read or written successfully, with bit i for DO i.
        /// </summary>
        ushort powerONValue = 0;
        ushort safeValue = 0;
        /// <summary>
        /// Packed output state; offline it stands in for the module, since UpdateOutputDO writes it
        /// and DOReadBack reads it.
        /// </summary>
        uint doValue = 0;
        bool activated = false;
        public string assemName = String.Empty;
        public string assemVer = String.Empty;
        public string protoVer = String.Empty;
        /// <summary>
        /// Offline flag from the caller, checked together with the module's own offline flag.
        /// </summary>
        bool OffLineFlag = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region layout
        /// <summary>
        /// The image list order is used by index elsewhere: 0 for an output that is off or not in a
        /// mask, 1 for on, 2 for set in the power-on or safe mask. The radio buttons have no
        /// handlers; their state is read on each UpdateMultiDOAlarmStatus call.
        /// </summary>
        private void InitializeComponent()
        {
            TreeNode treeNodeRoot = new TreeNode("DO/Alarm");
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MultiDOAlarmCtrl));
            this.doAlarmView = new TreeView();
            this.imgList = new ImageList();
            this.rdoSA = new RadioButton();
            this.rdoPO = new RadioButton();
            this.rdoDO = new RadioButton();
            this.btnSetSafeValue = new Button();
            this.btnSetPowerOn = new Button();
            this.SuspendLayout();
            // 
            // doAlarmView
            // 
            this.doAlarmView.ImageIndex = 0;
            this.doAlarmView.ImageList = this.imgList;
            this.doAlarmView.Location = new Point(3, 4);
            this.doAlarmView.Name = "doAlarmView";
            treeNodeRoot.Text = "DO/Alarm";
            this.doAlarmView.Nodes.AddRange(new TreeNode[] { treeNodeRoot });
            this.doAlarmView.SelectedImageIndex = 0;
            this.doAlarmView.Size = new Size(371, 205);
            this.doAlarmView.TabIndex = 74;
            this.doAlarmView.AfterSelect += new TreeViewEventHandler(this.doAlarmView_AfterSelect);
            // 
            // imgList
            // 
            this.imgList.Images.Clear();
            this.imgList.Images.Add((Icon)resources.GetObject("resource"));
            this.imgList.Images.Add((Icon)resources.GetObject("resource1"));
            this.imgList.Images.Add((Icon)resources.GetObject("resource2"));
            // 
            // rdoSA
            // 
            this.rdoSA.Location = new Point(114, 250);
            this.rdoSA.Name = "rdoSA";
            this.rdoSA.Size = new Size(165, 23);
            this.rdoSA.TabIndex = 73;
            this.rdoSA.Text = "Read Safe Value";
            // 
            // rdoPO
            // 
            this.rdoPO.Location = new Point(116, 232);
            this.rdoPO.Name = "rdoPO";
            this.rdoPO.Size = new Size(165, 19);
            this.rdoPO.TabIndex = 72;
            this.rdoPO.Text = "Read Power ON Value";
            // 
            // rdoDO
            // 
            this.rdoDO.Checked = true;
            this.rdoDO.Location = new Point(116, 211);
            this.rdoDO.Name = "rdoDO";
            this.rdoDO.Size = new Size(84, 20);
            this.rdoDO.TabIndex = 71;
            this.rdoDO.Text = "Read DO";
            // 
            // btnSetSafeValue
            // 
            this.btnSetSafeValue.Location = new Point(6, 247);
            this.btnSetSafeValue.Name = "btnSetSafeValue";
            this.btnSetSafeValue.Size = new Size(102, 26);
            this.btnSetSafeValue.TabIndex = 70;
            this.btnSetSafeValue.Text = "Set Safe Value";
            this.btnSetSafeValue.Click += new EventHandler(this.btnSetSafeValue_Click);
            // 
            // btnSetPowerOn
            // 
            this.btnSetPowerOn.Location = new Point(5, 215);
            this.btnSetPowerOn.Name = "btnSetPowerOn";
            this.btnSetPowerOn.Size = new Size(103, 26);
            this.btnSetPowerOn.TabIndex = 69;
            this.btnSetPowerOn.Text = "Set Power On";
            this.btnSetPowerOn.Click += new EventHandler(this.btnSetPowerOn_Click);
            // 
            // MultiDOAlarmCtrl
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Controls.Add(this.doAlarmView);
            this.Controls.Add(this.rdoSA);
            this.Controls.Add(this.rdoPO);
            this.Controls.Add(this.rdoDO);
            this.Controls.Add(this.btnSetSafeValue);
            this.Controls.Add(this.btnSetPowerOn);
            this.Name = "MultiDOAlarmCtrl";
            this.Size = new Size(480, 322);
            this.ResumeLayout(false);
        }
        #endregion

        /// <summary>
        /// The module's channel counts must be set before this runs, because every array and the
        /// tree are sized from them.
        /// </summary>
        public MultiDOAlarmCtrl(CIO io, bool ifOffline)
        {
            //debug mode assemble info
            Assembly thisAssem = Assembly.GetExecutingAssembly();
            AssemblyName thisAssemName = thisAssem.GetName();
            assemName = thisAssemName.Name;
            assemVer = thisAssemName.Version.ToString();
            // The three fields above only record assembly and protocol versions; nothing else here
            // reads them.
            protoVer = Protocol.GetVersion();

            // Must run before InitDO, which reads the tree's root node and the buttons.
            InitializeComponent();
            gIO = io;

            // The two AI arrays stay empty placeholders until UpdateAlarmMap replaces them with
            // the caller's arrays.
            loAlarmStruct = new AI_AlarmStruc[io.module.aiCh];
            hiAlarmStruct = new AI_AlarmStruc[io.module.aiCh];
            doAlarmMap = new DO_AlarmMap[io.module.doCh];
            for (int i = 0; i < io.module.doCh; i++)
            {
                // DO_AlarmMap is a struct, but indexing the array gives the element itself, so
                // these assignments change the stored entry.
                doAlarmMap[i].isAlarmDO = false;
                doAlarmMap[i].status = 0;
                doAlarmMap[i].hiAlarmAICh = new byte[io.module.aiCh];
                doAlarmMap[i].loAlarmAICh = new byte[io.module.aiCh];
                doAlarmMap[i].hiONAICh = new byte[io.module.aiCh];
                doAlarmMap[i].loONAICh = new byte[io.module.aiCh];

                for (int j = 0; j < io.module.aiCh; j++)
                {
                    doAlarmMap[i].hiAlarmAICh[j] = 0;
                    doAlarmMap[i].loAlarmAICh[j] = 0;
                    doAlarmMap[i].hiONAICh[j] = 0;
                    doAlarmMap[i].loONAICh[j] = 0;
                }
            }
            // The arrays start as all zeros; each set button reads both masks from the module
            // before it writes them.
            powerOnBit = new byte[io.module.doCh];
            safeBit = new byte[io.module.doCh];
            // InitDO reads OffLineFlag, so it is set first.
            OffLineFlag = ifOffline;
            InitDO(DOCh);

            // Fills the routing flags from the module now, so the first redraw can place alarm
            // nodes.
            getDOMapChannel();


            activated = false;
        }
        /// <summary>
        /// Adds child nodes "DO 0" to "DO n-1" under the root; their text stays until the first
        /// redraw in DO mode renames them. With auto-configuration on a connected module, both set
        /// buttons start disabled.
        /// </summary>
        void InitDO(int doCh)
        {
            doBit = new byte[DOCh];
            do_Only = new byte[DOCh];

            rootNode = doAlarmView.Nodes[0];
            for (int i = 0; i < DOCh; i++)
            {
                rootNode.Nodes.Add("DO " + i.ToString());
            }

            if (gIO.module.autoConfig && !OffLineFlag && !gIO.isOffline)
            {
                btnSetPowerOn.Enabled = false;
                btnSetSafeValue.Enabled = false;
            }
        }
        /// <summary>
        /// Packs each bit array into a mask, bit i for DO i: powerOnBit {1,0,1} gives 1 + 0 + 4 =
        /// 5. Channels from 16 up fall outside the ushort and are dropped. The cache changes only
        /// when the module accepts the write (status 0).
        /// </summary>
        short SetPowerOnSafeValue()
        {
            short status = 0;
            CmdDebug cmdStatus = new CmdDebug("SetPower_Safe_AI");

            ushort po = 0;
            ushort sa = 0;
            for (int i = 0; i < DOCh; i++)
                po += (ushort)(powerOnBit[i] << i);
            for (int i = 0; i < DOCh; i++)
                sa += (ushort)(safeBit[i] << i);

            status = AIProtocol.SetPower_Safe_AI(gIO, ref cmdStatus, po, sa);
            if (status == 0)
            {
                powerONValue = po;
                safeValue = sa;
            }
            return status;
        }
        /// <summary>
        /// Reads both masks in one command; callers can pass the cache fields themselves by ref, as
        /// the button handlers do.
        /// </summary>
        short GetPowerOnSafeConfig(ref ushort po, ref ushort sa)
        {
            short status = 0;
            CmdDebug cmdStatus = new CmdDebug("GetPower_Safe_AI");

            status = AIProtocol.GetPower_Safe_AI(gIO, ref cmdStatus, ref po, ref sa);

            // The cache and both bit arrays change only when the read succeeds.
            if (status == 0)
            {
                powerONValue = po;
                safeValue = sa;
                Protocol.toBinary(po, gIO.module.doCh, powerOnBit);
                Protocol.toBinary(sa, gIO.module.doCh, safeBit);
            }

            return status;
        }

        /// <summary>
        /// Entry point for each refresh. The channel type codes are only stored. In DO mode the set
        /// buttons follow the auto-configuration rule and the tree is rebuilt in this order: read
        /// output states, rename output nodes, sync alarm child nodes, read active alarms, then
        /// color the children. The last step needs the children from ShowAlarmMap and the flags
        /// from getDOAlarmON. The mask modes disable both buttons, so a set never runs while the
        /// tree shows mask text that no "Normal DO ON" match would find.
        /// </summary>
        public void UpdateMultiDOAlarmStatus(byte[] ChTypeCode)
        {
            useChTypeCode = ChTypeCode;

            if (rdoDO.Checked)
            {
                if (gIO.module.autoConfig && !OffLineFlag && !gIO.isOffline)
                {
                    btnSetPowerOn.Enabled = false;
                    btnSetSafeValue.Enabled = false;
                }
                else
                {
                    btnSetPowerOn.Enabled = true;
                    btnSetSafeValue.Enabled = true;
                }
                // A failed read leaves the statuses as they were, and the nodes below are drawn
                // from them.
                DOReadBack();

                for (int i = 0; i < DOCh; i++)
                {
                    // Each node text starts "DO_<i> " followed by a space, which
                    // doAlarmView_AfterSelect relies on to parse the channel from "Normal DO"
                    // nodes. Text and image are assigned only when they differ from the current
                    // values.
                    if (doAlarmMap[i].status > 0)//on
                    {
                        if (doAlarmMap[i].isAlarmDO == true)
                        {
                            if (rootNode.Nodes[i].ImageIndex != 1) rootNode.Nodes[i].ImageIndex = 1;
                            if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + " Alarm DO ON")
                                rootNode.Nodes[i].Text = "DO_" + i.ToString() + " Alarm DO ON";
                        }
                        else
                        {
                            if (rootNode.Nodes[i].ImageIndex != 1) rootNode.Nodes[i].ImageIndex = 1;
                            if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + " Normal DO ON")
                                rootNode.Nodes[i].Text = "DO_" + i.ToString() + " Normal DO ON";
                        }
                    }
                    else//off
                    {
                        if (doAlarmMap[i].isAlarmDO == true)
                        {
                            if (rootNode.Nodes[i].ImageIndex != 0) rootNode.Nodes[i].ImageIndex = 0;
                            if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + " Alarm DO OFF")
                                rootNode.Nodes[i].Text = "DO_" + i.ToString() + " Alarm DO OFF";
                        }
                        else
                        {
                            if (rootNode.Nodes[i].ImageIndex != 0) rootNode.Nodes[i].ImageIndex = 0;
                            if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + " Normal DO OFF")
                                rootNode.Nodes[i].Text = "DO_" + i.ToString() + " Normal DO OFF";
                        }
                    }
                }

                ShowAlarmMap();
                getDOAlarmON();
                ShowAlarmONCh();
            }
            else if (rdoPO.Checked)
            {
                btnSetPowerOn.Enabled = false;
                btnSetSafeValue.Enabled = false;
                ReadPowerON();
            }
            else if (rdoSA.Checked)
            {
                btnSetPowerOn.Enabled = false;
                btnSetSafeValue.Enabled = false;
                ReadSafeValue();
            }
                
            
        }
        /// <summary>
        /// An output counts as an alarm output when at least one AI channel's high or low alarm in
        /// Momentary ("M") or Latch ("L") mode targets it; Disable mode does not mark it. Every
        /// alarmDOCh read here must lie in 0..DOCh-1 and both arrays need at least AICh entries, or
        /// indexing throws. Afterwards the routing flags are read again from the module.
        /// </summary>
        public void UpdateAlarmMap(AI_AlarmStruc[] hiAI, AI_AlarmStruc[] loAI)
        {
            hiAlarmStruct = hiAI;
            loAlarmStruct = loAI;
            // Cleared first, so an output whose last alarm was removed or disabled stops being an
            // alarm output.
            for (int i = 0; i < DOCh; i++)
                doAlarmMap[i].isAlarmDO = false;
            for (int i = 0; i < AICh; i++)
            {
                if (hiAlarmStruct[i].alarmMode == "M" || hiAlarmStruct[i].alarmMode == "L")
                    doAlarmMap[hiAlarmStruct[i].alarmDOCh].isAlarmDO = true;
                if (loAlarmStruct[i].alarmMode == "M" || loAlarmStruct[i].alarmMode == "L")
                    doAlarmMap[loAlarmStruct[i].alarmDOCh].isAlarmDO = true;
            }
            getDOMapChannel();
        }
        /// <summary>
        /// Keeps each alarm output's children in step with the routing flags: one
        /// "AI_j_High_Alarm(mode)" or "AI_j_Low_Alarm(mode)" child per AI alarm that targets the
        /// output and is flagged as routed, removing children whose flag is 0. Non-alarm outputs
        /// lose all children. The mode word in parentheses is what doAlarmView_AfterSelect checks
        /// for "Latch".
        /// </summary>
        void ShowAlarmMap()
        {
            string alarmMode = string.Empty;
            for (int i = 0; i < DOCh; i++)
            {
                if (doAlarmMap[i].isAlarmDO)
                {
                    for (int j = 0; j < AICh; j++)
                    {
                        // Only AI channels whose configured target is this output are examined, so
                        // a routing flag set for another AI channel does not add a node here.
                        if (hiAlarmStruct[j].alarmDOCh == i)
                        {
                            if (hiAlarmStruct[j].alarmMode == "D")
                                alarmMode = "Disable";
                            else if (hiAlarmStruct[j].alarmMode == "M")
                                alarmMode = "Momentary";
                            else if (hiAlarmStruct[j].alarmMode == "L")
                                alarmMode = "Latch";

                            // Adding and removing a node both match only the "AI_j_High_Alarm"
                            // prefix, whatever the mode; a node found when adding takes the
                            // current mode's text.
                            if (doAlarmMap[i].hiAlarmAICh[j] == 1)//add
                            {
                                bool nodeExists = false;
                                for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_High_Alarm") >= 0)
                                    {
                                        if (rootNode.Nodes[i].Nodes[k].Text != "AI_" + j + "_High_Alarm(" + alarmMode + ")")
                                            rootNode.Nodes[i].Nodes[k].Text = "AI_" + j + "_High_Alarm(" + alarmMode + ")";
                                        nodeExists = true;
                                        break;
                                    }
                                }

                                if (!nodeExists)
                                    rootNode.Nodes[i].Nodes.Add("AI_" + j + "_High_Alarm(" + alarmMode + ")");
                            }
                            else//remove
                            {
                                bool foundNode = false;
                                int foundIndex = -1;
                                for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_High_Alarm") >= 0)
                                    {
                                        foundNode = true;
                                        foundIndex = k;
                                        break;
                                    }
                                }
                                if (foundNode)
                                    rootNode.Nodes[i].Nodes.RemoveAt(foundIndex);
                            }
                        }
                        if (loAlarmStruct[j].alarmDOCh == i)
                        {
                            if (loAlarmStruct[j].alarmMode == "D")
                                alarmMode = "Disable";
                            else if (loAlarmStruct[j].alarmMode == "M")
                                alarmMode = "Momentary";
                            else if (loAlarmStruct[j].alarmMode == "L")
                                alarmMode = "Latch";

                            // Unlike the high case, the search does not stop at the first match,
                            // so every matching child is renamed.
                            if (doAlarmMap[i].loAlarmAICh[j] == 1)//add
                            {
                                bool nodeExists = false;
                                for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_Low_Alarm") >= 0)
                                    {
                                        if (rootNode.Nodes[i].Nodes[k].Text != "AI_" + j + "_Low_Alarm(" + alarmMode + ")")
                                            rootNode.Nodes[i].Nodes[k].Text = "AI_" + j + "_Low_Alarm(" + alarmMode + ")";
                                        nodeExists = true;
                                    }
                                }
                                if (!nodeExists)
                                    rootNode.Nodes[i].Nodes.Add("AI_" + j + "_Low_Alarm(" + alarmMode + ")");
                            }
                            else//remove
                            {
                                bool foundNode = false;
                                int foundIndex = -1;
                                for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_Low_Alarm") >= 0)
                                    {
                                        foundNode = true;
                                        foundIndex = k;
                                        break;
                                    }
                                }
                                if (foundNode)
                                    rootNode.Nodes[i].Nodes.RemoveAt(foundIndex);
                            }
                        }
                    }
                }
                else
                {
                    rootNode.Nodes[i].Nodes.Clear();
                }
            }
        }
        /// <summary>
        /// Colors alarm children: image 1 when the module reports that AI alarm as on for this
        /// output, otherwise image 0 if it is routed. Children are found by the same text prefix
        /// ShowAlarmMap writes, so it must run after ShowAlarmMap.
        /// </summary>
        void ShowAlarmONCh()
        {
            for (int i = 0; i < DOCh; i++)
            {
                if (doAlarmMap[i].isAlarmDO)
                {
                    for (int j = 0; j < AICh; j++)
                    {
                        if (doAlarmMap[i].hiONAICh[j] == 1)
                        {
                            for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                            {
                                if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_High_Alarm") >= 0)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].ImageIndex != 1)
                                        rootNode.Nodes[i].Nodes[k].ImageIndex = 1;
                                }
                            }
                        }
                        else if (doAlarmMap[i].hiAlarmAICh[j] == 1)
                        {
                            for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                            {
                                if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_High_Alarm") >= 0)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].ImageIndex != 0)
                                        rootNode.Nodes[i].Nodes[k].ImageIndex = 0;
                                }
                            }
                        }

                        if (doAlarmMap[i].loONAICh[j] == 1)
                        {
                            for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                            {
                                if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_Low_Alarm") >= 0)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].ImageIndex != 1)
                                        rootNode.Nodes[i].Nodes[k].ImageIndex = 1;
                                }
                            }
                        }
                        else if (doAlarmMap[i].loAlarmAICh[j] == 1)
                        {
                            for (int k = 0; k < rootNode.Nodes[i].Nodes.Count; k++)
                            {
                                if (rootNode.Nodes[i].Nodes[k].Text.IndexOf("AI_" + j + "_Low_Alarm") >= 0)
                                {
                                    if (rootNode.Nodes[i].Nodes[k].ImageIndex != 0)
                                        rootNode.Nodes[i].Nodes[k].ImageIndex = 0;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reads the masks and marks each output set in the power-on mask with image 2. If the read
        /// fails the bit arrays keep their earlier contents, and the tree is drawn from those.
        /// </summary>
        void ReadPowerON()
        {
            ushort po = 0;
            ushort sa = 0;
            GetPowerOnSafeConfig(ref po, ref sa);
            for (int i = 0; i < DOCh; i++)
            {
                if (powerOnBit[i] == 1)
                {
                    if (rootNode.Nodes[i].ImageIndex != 2) rootNode.Nodes[i].ImageIndex = 2;
                    if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + "_Power On Value")
                        rootNode.Nodes[i].Text = "DO_" + i.ToString() + "_Power On Value";
                }
                else
                {
                    if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + "_Not_Defined")
                        rootNode.Nodes[i].Text = "DO_" + i.ToString() + "_Not_Defined";
                    if (rootNode.Nodes[i].ImageIndex != 0) rootNode.Nodes[i].ImageIndex = 0;
                }
            }
        }
        /// <summary>
        /// Same as ReadPowerON, but drawn from the safe-value mask.
        /// </summary>
        void ReadSafeValue()
        {
            ushort po = 0;
            ushort sa = 0;
            GetPowerOnSafeConfig(ref po, ref sa);
            for (int i = 0; i < DOCh; i++)
            {
                if (safeBit[i] == 1)
                {
                    if (rootNode.Nodes[i].ImageIndex != 2) rootNode.Nodes[i].ImageIndex = 2;
                    if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + "_Safe Value")
                        rootNode.Nodes[i].Text = "DO_" + i.ToString() + "_Safe Value";
                }
                else
                {
                    if (rootNode.Nodes[i].Text != "DO_" + i.ToString() + "_Not_Defined")
                        rootNode.Nodes[i].Text = "DO_" + i.ToString() + "_Not_Defined";
                    if (rootNode.Nodes[i].ImageIndex != 0) rootNode.Nodes[i].ImageIndex = 0;
                }
            }
        }



        /// <summary>
        /// Asks the module, output by output, which AI high and low alarms are routed to it. The
        /// returned hi and lo values are not used. The scratch arrays are reused for every output,
        /// and an output whose read fails keeps its previous flags.
        /// </summary>
        void getDOMapChannel()
        {
            short status = 0;
            short hi = 0, lo = 0;
            byte[] hiAlarmAICh = new byte[AICh];
            byte[] loAlarmAICh = new byte[AICh];


            CmdDebug cmdStatus = new CmdDebug("GetAIAlarmDOCh_HiLo");

            for (short i = 0; i < DOCh; i++)
            {
                status = AIProtocol.GetAIAlarmDOCh_HiLo(gIO, ref cmdStatus, i, ref hi, ref lo, hiAlarmAICh, loAlarmAICh);
                if (status == 0)
                {
                    for (short j = 0; j < AICh; j++)
                    {
                        doAlarmMap[i].hiAlarmAICh[j] = hiAlarmAICh[j];
                        doAlarmMap[i].loAlarmAICh[j] = loAlarmAICh[j];
                    }
                }
            }
        }
        /// <summary>
        /// Same per-output pattern as getDOMapChannel, but for which routed AI alarms are currently
        /// on; ShowAlarmONCh draws from these flags.
        /// </summary>
        void getDOAlarmON()
        {
            short status = 0;
            short hi = 0, lo = 0;
            byte[] hiONAICh = new byte[AICh];
            byte[] loONAICh = new byte[AICh];

            CmdDebug cmdStatus = new CmdDebug("GetAIAlarmON_HiLo");

            for (short i = 0; i < DOCh; i++)
            {
                status = AIProtocol.GetAIAlarmON_HiLo(gIO, ref cmdStatus, i, ref hi, ref lo, hiONAICh, loONAICh);
                if (status == 0)
                {
                    for (short j = 0; j < AICh; j++)
                    {
                        doAlarmMap[i].hiONAICh[j] = hiONAICh[j];
                        doAlarmMap[i].loONAICh[j] = loONAICh[j];
                    }
                }
            }
        }

        /// <summary>
        /// hilo picks the side, 0 for low and 1 for high, and also indexes the command label, so
        /// any other value throws. The module's status is returned, but doAlarmView_AfterSelect
        /// does not check it.
        /// </summary>
        short ClearAlarmLatch(short chIndex, short hilo)
        {

            short status = 0;
            string[] hilotxt = new string[] { "Low", "High" };
            CmdDebug cmdStatus = new CmdDebug("Clear" + hilotxt[hilo] + "AlarmLatch");


            status = AIProtocol.ClearAI_AlarmLatch(gIO, ref cmdStatus, hilo, chIndex);

            return status;
        }

        int Firmware { get { return Utility.ToFirmware(gIO.module.Firmware); } }
        string ID { get { return gIO.module.ID; } }

        /// <summary>
        /// Both counts are read live from the module on each access and bound every loop in this
        /// class.
        /// </summary>
        short AICh { get { return gIO.module.aiCh; } }
        short DOCh { get { return gIO.module.doCh; } }

        #region event
        /// <summary>
        /// The new power-on mask holds exactly the outputs whose nodes read "Normal DO ON", so
        /// alarm outputs and outputs that are off are left out. Example: DO 0 on, DO 1 an alarm
        /// output that is on, DO 2 on gives powerOnBit {1,0,1}, mask 5.
        /// </summary>
        private void btnSetPowerOn_Click(object sender, EventArgs e)
        {
            GetPowerOnSafeConfig(ref powerONValue, ref safeValue);
            for (int i = 0; i < DOCh; i++)
            {
                if (rootNode.Nodes[i].Text.IndexOf("Normal DO ON") >= 0)
                    powerOnBit[i] = 1;
                else
                    powerOnBit[i] = 0;
            }

            // Both masks are always sent together. The other mask goes out as read from the module
            // just before, or, if that read failed, as last read (zeros if never).
            SetPowerOnSafeValue();
        }
        /// <summary>
        /// Builds the safe mask the same way from the outputs that are currently on and not alarm
        /// outputs.
        /// </summary>
        private void btnSetSafeValue_Click(object sender, EventArgs e)
        {
            GetPowerOnSafeConfig(ref powerONValue, ref safeValue);
            for (int i = 0; i < DOCh; i++)
            {
                if (rootNode.Nodes[i].Text.IndexOf("Normal DO ON") >= 0)
                    safeBit[i] =1;
                else
                    safeBit[i] = 0;
            }

            SetPowerOnSafeValue();
        }

        /// <summary>
        /// Clicking a "Normal DO" node toggles that output between 0 and 1 and sends it. Clicking a
        /// child whose text contains "Latch" clears that alarm latch, using "High" in the text to
        /// pick the side. Other nodes, such as mask-mode or initial "DO i" nodes, only trigger the
        /// tree refresh at the end.
        /// </summary>
        private void doAlarmView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            string strNode = e.Node.Text;
            if (strNode.IndexOf("Normal DO") >= 0)
            {
                int chIndex;
                // Takes the digits from index 3 of the node text up to the space after them, and
                // below up to the "_" after them. "DO_12 Normal DO ON" gives DO 12, and
                // "AI_2_High_Alarm(Latch)" gives AI channel 2. The parse therefore depends on the
                // text formats written in UpdateMultiDOAlarmStatus and ShowAlarmMap.
                chIndex = Convert.ToInt16(strNode.Substring(3, strNode.IndexOf(' ') - 3));
                // Checked again because the node text is only updated on the next refresh and may
                // lag a change made by UpdateAlarmMap.
                if (!doAlarmMap[chIndex].isAlarmDO)
                    doAlarmMap[chIndex].status = (short)(1 - doAlarmMap[chIndex].status);
                UpdateOutputDO(chIndex);
            }
            else if (strNode.IndexOf("Latch") >= 0)
            {
                short chIndex, hilo;
                chIndex = Convert.ToInt16(strNode.Substring(3, strNode.IndexOf('_', 3) - 3));
                hilo = 0;

                if (strNode.IndexOf("High") >= 0)
                    hilo = 1;
                else
                    hilo = 0;

                MessageBox.Show("Clear " + e.Node.Text, "Information");
                ClearAlarmLatch(chIndex, hilo);
            }
            // Toggles the root node, then expands the whole tree again after each selection.
            doAlarmView.Nodes[0].Toggle();
            doAlarmView.ExpandAll();
        }
        #endregion

        #region do output
        /// <summary>
        /// Packs the status of every non-alarm output into one mask, bit i for DO i; alarm outputs
        /// contribute 0. Example: statuses {1,1,1} with DO 1 an alarm output give 1 + 4 = 5. With
        /// protocol 0 the whole mask is sent, or kept in doValue when offline; with any other
        /// protocol only the selected output's status is sent. Offline with protocol 0, no command
        /// is sent and 0 is returned.
        /// </summary>
        short UpdateOutputDO(int doIndex)
        {
            short status = 0;
            short doMask = 0;
            for (int i = 0; i < DOCh; i++)
            {
                if (!doAlarmMap[i].isAlarmDO)
                    doMask += (short)(doAlarmMap[i].status << i);
            }

            CmdDebug cmdStatus = new CmdDebug("UpdateOutputDO");
            if (gIO.useProtocol == 0)
            {
                if (!gIO.isOffline)
                    status = AIProtocol.SetAI_DOOutput(gIO, ref cmdStatus, -1, doMask);
                else
                    doValue = (ushort)doMask;
            }
            else
                status = AIProtocol.SetAI_DOOutput(gIO, ref cmdStatus, (short)doIndex, doAlarmMap[doIndex].status);
            return status;
        }
        /// <summary>
        /// Online, the module returns both a packed value and per-channel statuses; the packed
        /// value is cached in doValue. Offline, the statuses are rebuilt from doValue, so outputs
        /// toggled offline read back as set, and status stays 0.
        /// </summary>
        short DOReadBack()
        {
            short status = 0;
            short rDO = 0;
            byte[] doStatus = new byte[DOCh];
            CmdDebug cmdStatus = new CmdDebug("ReadDO");
            if (!gIO.isOffline)
            {
                status = AIProtocol.GetMulti_AI_DOStatus(gIO, ref cmdStatus, ref rDO, doStatus);
                if (status == 0)
                    doValue = (ushort)rDO;
            }
            else
            {
                Protocol.toBinary(doValue, DOCh, doStatus);
            }

            // Statuses are copied only when the read succeeds, so a failed read keeps the state
            // shown for every output.
            if (status == 0)
                for (int i = 0; i < DOCh; i++)
                    doAlarmMap[i].status = doStatus[i];

            return status;//Status
        }
        #endregion
    }

    /// <summary>
    /// Per-output record. Each array has one byte per AI channel, and 1 means that AI channel's
    /// high or low alarm is routed to this output (AlarmAICh) or currently on for it (ONAICh).
    /// status holds 0 or 1 for off or on.
    /// </summary>
    public struct DO_AlarmMap
    {
        public bool isAlarmDO;
        public byte[] hiAlarmAICh;
        public byte[] loAlarmAICh;
        public byte[] hiONAICh;
        public byte[] loONAICh;
        public short status;
    }
}
