using System;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Interfaces;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Components
{
    /// <summary>
    /// How the on-screen grid was left: with its code to sign in, or with its code kept only.
    /// </summary>
    public enum GridOnScreenCloseActions
    {
        ReturnAndLogin,
        Return
    }

    /// <summary>
    /// The on-screen grid card: one button per grid code. Each tap appends that cell's code to the
    /// entered text; the bottom buttons hand the text back to the caller.
    /// </summary>
    public class GridCardView : ContentView
    {
        private const string Tag = "GridCardView";

        public void GenerateGrid(GridCode gridCode, bool wrap, bool density, int minCellSize, float screenDensity,
            float width, float height, ILoggerService loggerService, Action<string, GridOnScreenCloseActions> closeCallback)
        {
            var codes = gridCode?.Codes ?? new string[0];
            var columns = Math.Max(1, gridCode?.Cols ?? 1);

            // The server gives the cell size in pixels; desktop platforms scale it by their display
            // density.
            double cellSize = gridCode?.CellSize > 0 ? gridCode.CellSize : minCellSize;
            if (density && screenDensity > 0)
            {
                cellSize /= screenDensity;
            }
            cellSize = Math.Max(cellSize, minCellSize);

            // A grid wider than the screen wraps its cells onto more rows, or else shrinks them.
            if (width > 0 && columns * cellSize > width)
            {
                if (wrap)
                {
                    columns = Math.Max(1, (int)(width / cellSize));
                }
                else
                {
                    cellSize = width / columns;
                }
            }

            loggerService?.Info(1, Tag, $"Grid of {codes.Length} cells, {columns} columns of {cellSize:0.#} ({width}x{height})");

            var entered = new Label { HorizontalTextAlignment = TextAlignment.Center, FontAttributes = FontAttributes.Bold };
            var grid = new Grid { ColumnSpacing = 2, RowSpacing = 2, HorizontalOptions = LayoutOptions.Center };
            for (var i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = cellSize });
            }

            for (var i = 0; i < codes.Length; i++)
            {
                var code = codes[i];
                var cell = new Button { Text = code, HeightRequest = cellSize, WidthRequest = cellSize, Padding = 0 };
                cell.Clicked += (s, e) => entered.Text = string.IsNullOrEmpty(entered.Text) ? code : entered.Text + " " + code;
                Grid.SetColumn(cell, i % columns);
                Grid.SetRow(cell, i / columns);
                grid.Children.Add(cell);
            }

            var clear = new Button { Text = TextProvider.GetValue("clear") };
            clear.Clicked += (s, e) => entered.Text = string.Empty;
            var back = new Button { Text = TextProvider.GetValue("close") };
            back.Clicked += (s, e) => closeCallback(entered.Text ?? string.Empty, GridOnScreenCloseActions.Return);
            var login = new Button { Text = TextProvider.GetValue("login") };
            login.Clicked += (s, e) => closeCallback(entered.Text ?? string.Empty, GridOnScreenCloseActions.ReturnAndLogin);

            Content = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = 10,
                    Children =
                    {
                        entered,
                        grid,
                        new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Children = { clear, back, login } }
                    }
                }
            };
        }
    }
}
