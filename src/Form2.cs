/*
 * Shows a message window: a multiline text box that setmessage fills, and an OK button whose click
 * disposes the form. The text box is created by InitializeComponent in the constructor, so
 * setmessage only works after construction.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComInterfaceForLorbenor
{
    internal class Form2 : Form
    {
        private TextBox tx;
        private Button button1;
        private System.ComponentModel.IContainer components = null;

        public Form2()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, EventArgs e)
        {
            // Disposing the form releases the window and its controls, so this instance cannot be
            // shown again.
            this.Dispose();
        }
        public void setmessage(string message)
        {
            tx.Text = message;
        }

        private void Form2_Load(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.tx = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tx
            // 
            this.tx.Location = new System.Drawing.Point(12, 12);
            this.tx.Multiline = true;
            this.tx.Name = "tx";
            this.tx.Size = new System.Drawing.Size(776, 370);
            this.tx.TabIndex = 0;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(568, 397);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(188, 42);
            this.button1.TabIndex = 1;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // Form2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.tx);
            this.Name = "Form2";
            this.Text = "Message";
            this.Load += new System.EventHandler(this.Form2_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
