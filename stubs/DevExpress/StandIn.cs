// Stands in for the DevExpress WinForms suite, which no package registry here serves.
namespace DevExpress.XtraEditors { }
