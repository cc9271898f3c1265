/*
 * Searches a text file line by line on a BackgroundWorker for any of the terms typed one per line,
 * ignoring case, and shows each hit as it is found. Rechercher_Click copies the inputs into fields
 * and starts the worker. worker_DoWork fills a Progress object that it shares with the UI thread
 * under a lock, and each ReportProgress call makes AfficherProgression rebuild the display text
 * from it. When the scan ends, the matching lines are written to a file in a new temporary folder,
 * which the user can open and may delete when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Text;

namespace LargeFileSearch
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private BackgroundWorker worker;
        private Progress progres;
        private string clientsCherches;
        private string fichierALire;
        private string repertoireTemporaire;

        public string FichierResultat
        {
            // The path is only meaningful after Rechercher_Click has set repertoireTemporaire, and
            // the file exists only once worker_DoWork has finished without error.
            get { return System.IO.Path.Combine(repertoireTemporaire, "Recherche.txt"); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }

        private void ChoixFichier_Click(object sender, RoutedEventArgs e)
        {
            var fd = new OpenFileDialog();
            fd.ShowDialog();

            // If the dialog is cancelled, FileName stays empty, so the text box keeps its previous
            // value.
            if (!String.IsNullOrWhiteSpace(fd.FileName) && System.IO.File.Exists(fd.FileName))
            {
                this.Fichier.Text = fd.FileName;
            }

        }

        private void Rechercher_Click(object sender, RoutedEventArgs e)
        {
            this.worker = new BackgroundWorker();
            this.worker.WorkerReportsProgress = true;

            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += this.worker_ProgressChanged;
            worker.RunWorkerCompleted += this.worker_RunWorkerCompleted;

            // The text boxes are copied into fields because the worker thread cannot read WPF
            // controls.
            this.clientsCherches = this.Clients.Text;
            this.fichierALire = this.Fichier.Text;

            // Each search gets its own GUID-named folder, so repeated searches do not overwrite
            // earlier results. The folder is created only at the end of worker_DoWork, and this
            // field tracks only the latest one.
            this.repertoireTemporaire = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());

            worker.RunWorkerAsync();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.AfficherProgression();

            Rechercher.IsEnabled = true;
            Clients.IsReadOnly = false;

            // The result can be viewed only if at least one line matched.
            if (progres.ClientsTrouves.Any())
            {
                VoirResultat.IsEnabled = true;
            }
            else
            {
                MessageBox.Show("Aucune ligne trouvée");
            }

            // On failure this error box follows the "Aucune ligne trouvée" box whenever no hit was
            // recorded before the exception.
            if (progres.Erreur != null)
            {
                MessageBox.Show(progres.Erreur.Message + Environment.NewLine + progres.Erreur.StackTrace, "!! Erreur !!");
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.AfficherProgression();
        }

        private void AfficherProgression()
        {
            // This is the same lock that worker_DoWork takes for each line. It keeps the four
            // parallel lists from being read halfway through an append, so index i always
            // describes one hit.
            lock (this.progres)
            {
                // Controls are disabled on every refresh. worker_RunWorkerCompleted calls this
                // method first and then turns them back on.
                this.Rechercher.IsEnabled = false;
                this.VoirResultat.IsEnabled = false;
                this.Clients.IsReadOnly = true;

                StringBuilder texte = new StringBuilder();
                texte.AppendLine("Début: " + this.progres.Debut.ToString("HH:mm:ss.fff"));

                for (int i = 0; i < this.progres.ClientsTrouves.Count; i++)
                {
                    texte.Append(this.progres.DatesClientsTrouves[i].ToString("HH:mm:ss.fff"));
                    texte.Append(" - ligne " + this.progres.LignesClientsTrouves[i]);
                    texte.Append(" - " + this.progres.ClientsTrouves[i]);
                    texte.AppendLine(": " + this.progres.NomsClientsTrouves[i]);
                }

                if (progres.Fin.HasValue)
                {
                    texte.AppendLine("Fin: " + progres.Fin.Value.ToString("HH:mm:ss.fff"));
                    texte.AppendLine("Durée totale: " + progres.Fin.Value.Subtract(this.progres.Debut).ToString());
                }

                texte.AppendLine(progres.LignesTraitees + " lignes traitées");

                this.Progression.Text = texte.ToString();
            }

        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                int nombreLignesTraitees = 0;
                progres = new Progress();
                progres.Debut = DateTime.Now;
                this.worker.ReportProgress(0);

                // With "abc\r\n\r\n  \r\nDef", the empty entry is dropped by the split and the
                // blank one by the Where, which leaves ["ABC", "DEF"]. Both sides are compared in
                // upper case, which makes the match case-insensitive.
                var criteres = clientsCherches.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(c => !String.IsNullOrWhiteSpace(c)).Select(c => c.ToUpperInvariant()).ToList();
                List<string> lignesTrouves = new List<string>();

                using (StreamReader readtext = new StreamReader(this.fichierALire))
                {
                    string line;


                    // If no criterion is left, no line is read at all, so the search ends at once
                    // with zero lines processed.
                    while ((line = readtext.ReadLine()) != null && criteres.Any())
                    {
                        lock (progres)
                        {
                            string lineUpper = line.ToUpperInvariant();
                            nombreLignesTraitees++;
                            // The first matching criterion in the order they were typed is
                            // recorded, so a line counts once even if it contains several terms.
                            string critere = criteres.FirstOrDefault(c => lineUpper.Contains(c));

                            if (critere != null)
                            {
                                lignesTrouves.Add(line);
                                progres.ClientsTrouves.Add(critere);
                                progres.NomsClientsTrouves.Add(line);
                                progres.DatesClientsTrouves.Add(DateTime.Now);
                                // The counter has already been incremented, so line numbers start
                                // at 1.
                                progres.LignesClientsTrouves.Add(nombreLignesTraitees);
                                progres.LignesTraitees = nombreLignesTraitees;
                                this.worker.ReportProgress(0);
                            }

                            // A refresh is also sent every 321 lines, so the processed-line count
                            // moves forward between hits.
                            if (nombreLignesTraitees % 321 == 0)
                            {
                                progres.LignesTraitees = nombreLignesTraitees;
                                this.worker.ReportProgress(0);
                            }
                        }
                    }
                }

                // Fin is set only when the scan succeeds. After an exception it stays null, and no
                // end time or duration is shown.
                progres.Fin = DateTime.Now;
                progres.LignesTraitees = nombreLignesTraitees;

                System.IO.Directory.CreateDirectory(this.repertoireTemporaire);
                // The file is written even when nothing matched, in which case it is empty.
                System.IO.File.WriteAllLines(FichierResultat, lignesTrouves.ToArray());

                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                progres.Erreur = ex;
            }

        }

        private void VoirResultat_Click(object sender, RoutedEventArgs e)
        {
            // Passes the folder path to Process.Start, which opens it through the shell.
            Process.Start(this.repertoireTemporaire);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The user is asked only when a finished search has created its folder.
            if (!string.IsNullOrWhiteSpace(this.repertoireTemporaire) && Directory.Exists(this.repertoireTemporaire) &&
                MessageBox.Show("Voules-vous supprimer le répertoire temporaire contenant le résultat?", "Epuration", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                try
                {
                    Directory.Delete(this.repertoireTemporaire, true);
                }
                catch (Exception ex)
                {
                    // A failed delete is ignored, and the window still closes.
                    var message = ex.Message;
                }
            }
        }
    }


    /// <summary>
    /// Holds the scan state that the worker writes and the UI thread reads, always under lock on
    /// the instance. ClientsTrouves, NomsClientsTrouves, DatesClientsTrouves and
    /// LignesClientsTrouves grow together, one entry per hit, holding the matched term, the full
    /// line, the time it was found and its line number.
    /// </summary>
    class Progress
    {
        public Progress()
        {
            this.ClientsTrouves = new List<string>();
            this.NomsClientsTrouves = new List<string>();
            this.DatesClientsTrouves = new List<DateTime>();
            this.LignesClientsTrouves = new List<int>();
        }

        public Exception Erreur
        {
            get;
            set;
        }

        public DateTime Debut
        {
            get;
            set;
        }

        public DateTime? Fin
        {
            get;
            set;
        }

        public int LignesTraitees
        {
            get;
            set;
        }

        public List<string> ClientsTrouves
        {
            get;
            set;
        }

        public List<string> NomsClientsTrouves
        {
            get;
            set;
        }
        public List<DateTime> DatesClientsTrouves
        {
            get;
            set;
        }
        public List<int> LignesClientsTrouves
        {
            get;
            set;
        }
    }
}
